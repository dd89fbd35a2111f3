/*
 * Subscribes to three identity messages on a client event bus during construction and routes each
 * one to an abstract handler that subclasses implement. Each subscription is stored under a key so
 * that Dispose can unsubscribe all of them. Dispose does its work only once, guarded by the
 * isDisposed flag.
 */
using Soltelin.EventBus;
using RadZen.Identity.Core.Messages;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RadZen.Identity.Core.Services;

/// <summary>
/// Abstract base class for event message handlers
/// </summary>
public abstract class EventMessageHandlerBase<TKey> : IDisposable
{
    private readonly IClientEventBus eventBus;
    /// <summary>
    /// Maps each subscription key to the subscriber returned by the bus; Dispose needs that
    /// subscriber to unsubscribe.
    /// </summary>
    private readonly Dictionary<string, ISubscriber> subscribers = new();

    protected bool isDisposed;

    /// <summary>
    /// Creates an instance of the <see cref="EventMessageHandlerBase{TKey}"/>.
    /// </summary>
    public EventMessageHandlerBase(IClientEventBus eventBus)
    {
        this.eventBus = eventBus;

        Subscribe<ConfirmEmailMessage>("confirmEmailMessage", HandleConfirmEmailMessage);
        Subscribe<PasswordResetRequestedMessage>("passwordResetRequestedMessage", HandlePasswordResetRequestedMessage);
        Subscribe<UserRegisteredMessage<TKey>>("userRegisteredMessage", HandleUserRegisteredMessage);
    }

    /// <summary>
    /// Helper method to consume EventBus
    /// </summary>
    protected void Subscribe<TMessage>(string key, Func<EventContext, TMessage, Task> subscriberDelegate)
        where TMessage : IMessage
    {
        var subscriber = eventBus.Subscribe<TMessage>(subscriberDelegate);
        // Dictionary.Add throws when the key already exists, so each subscription key must be
        // unique.
        subscribers.Add(key, subscriber);
    }

    protected abstract Task HandleConfirmEmailMessage(EventContext ctx, ConfirmEmailMessage message);

    protected abstract Task HandlePasswordResetRequestedMessage(EventContext ctx, PasswordResetRequestedMessage message);

    protected abstract Task HandleUserRegisteredMessage(EventContext ctx, UserRegisteredMessage<TKey> message);

    /// <inheritdoc />
    public void Dispose()
    {
        if (!isDisposed)
        {
            // The flag is set before unsubscribing, so a second Dispose call returns without
            // touching the bus.
            isDisposed = true;
            foreach (var key in subscribers.Keys)
            {
                eventBus.Unsubscribe(subscribers[key]);
                subscribers.Remove(key);
            }
        }
    }
}
