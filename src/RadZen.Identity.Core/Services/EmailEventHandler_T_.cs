using Microsoft.Extensions.Options;
using Soltelin.EventBus;
using RadZen.Common.EmailNotifier;
using RadZen.Common.Models;
using RadZen.Identity.Core.Messages;
using RadZen.Identity.Core.Models;

namespace RadZen.Identity.Core.Services;

/// <summary>
/// Event handler for the identity project
/// </summary>
public class EmailEventHandler<TKey> : EventMessageHandlerBase<TKey>
{
    private readonly IEmailNotifier emailNotifier;
    /// <summary>
    /// The options value is read for each message rather than captured at construction.
    /// </summary>
    private readonly IOptions<ProductInfoModel> productInfo;

    /// <summary>
    /// Creates an instance of the <see cref="EmailEventHandler{TKey}"/> class.
    /// </summary>
    public EmailEventHandler(IClientEventBus eventBus, IEmailNotifier emailNotifier, IOptions<ProductInfoModel> productInfo) : base(eventBus)
    {
        this.emailNotifier = emailNotifier;
        this.productInfo = productInfo;
    }

    /// <summary>
    /// Processes the <see cref="ConfirmEmailMessage"/> coming from the event bus.
    /// </summary>
    protected override async Task HandleConfirmEmailMessage(EventContext ctx, ConfirmEmailMessage message)
    {
        // Only a non-empty address gets mail; null or empty throws rather than skipping the
        // message.
        if (!string.IsNullOrEmpty(message.Email))
        {
            // TemplateName selects the notifier's email template; ApplicationName comes from
            // ProductInfoModel.
            var notificationModel = new EmailConfirmationNotificationModel
            {
                ApplicationName = productInfo.Value.ProductName,
                TemplateName = "EmailConfirmation",
                CallbackUrl = message.CallbackUrl,
                Recipients = new List<string> { message.Email },
            };

            // Awaited, so a send failure propagates out of this handler.
            await emailNotifier.SendNotification(notificationModel);
        }
        else
        {
            throw new ArgumentNullException("Email address is not set.");
        }
    }

    /// <summary>
    /// Processes the <see cref="PasswordResetRequestedMessage"/> coming from the event bus.
    /// </summary>
    protected override async Task HandlePasswordResetRequestedMessage(EventContext ctx, PasswordResetRequestedMessage message)
    {
        // Same rules as HandleConfirmEmailMessage; only the model type and template name differ.
        if (!string.IsNullOrEmpty(message.Email))
        {
            var notificationModel = new PasswordResetNotificationModel
            {
                ApplicationName = productInfo.Value.ProductName,
                TemplateName = "PasswordReset",
                CallbackUrl = message.CallbackUrl,
                Recipients = new List<string> { message.Email },
            };

            await emailNotifier.SendNotification(notificationModel);
        }
        else
        {
            throw new ArgumentNullException("Email address is not set.");
        }
    }

    /// <summary>
    /// Processes the <see cref="UserRegisteredMessage{TKey}"/> coming from the event bus.
    /// </summary>
    /// <remarks>
    /// This handler has nothing to do, and is just an example for a handler that does nothing.
    /// </remarks>
    protected override async Task HandleUserRegisteredMessage(EventContext ctx, UserRegisteredMessage<TKey> message)
    {
        // Completes at once; a registered user gets no email from this handler.
        await Task.CompletedTask;
    }
}
