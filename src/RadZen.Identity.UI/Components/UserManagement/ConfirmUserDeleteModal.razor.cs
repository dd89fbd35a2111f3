/*
 * Asks for confirmation before removing a user and, once confirmed, publishes a delete request on
 * the event bus. ConfirmUserDelete hands the user to the captured action modal, which renders a
 * header and a body naming that user. The Confirmed callback receives an IdentityUser, publishes
 * DeleteUserMessage for it and then hides the modal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Identity;
using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.Modal;
using RadZen.Common.UI.Components;
using RadZen.Identity.Core.Messages;

namespace RadZen.Identity.UI.Components.UserManagement;

public class ConfirmUserDeleteModal : RadzenComponentBase
{
   /// <summary>
   /// Assigned by the reference capture during rendering, so ConfirmUserDelete must only be called
   /// after the first render.
   /// </summary>
   PatternflyActionModal<IdentityUser> modal;

   protected override void BuildRenderTree ( RenderTreeBuilder builder )
   {
      builder.OpenComponent<PatternflyActionModal<IdentityUser>> ( 0 );
      builder.AddAttribute ( 1, "Confirmation", ConfirmationEnum.Danger );
      builder.AddAttribute ( 2, "ConfirmText", "Remove user" );
      builder.AddAttribute ( 3, "ConfirmButtonColor", ButtonColor.Danger );
      builder.AddAttribute ( 4, "DeclineText", "Cancel" );
      builder.AddAttribute ( 5, "DeclineButtonColor", ButtonColor.Secondary );
      builder.AddAttribute ( 6, "Confirmed", EventCallback.Factory.Create<IdentityUser> ( this, DeleteUserProfile ) );
      builder.AddAttribute ( 7, "Header", (RenderFragment<IdentityUser>)( user => header =>
      {
         header.AddContent ( 8, "Remove this user profile?" );
      } ) );
      builder.AddAttribute ( 9, "Body", (RenderFragment<IdentityUser>)( user => body =>
      {
         // When the modal holds no user, the body renders nothing.
         if ( user != null )
         {
            body.OpenElement ( 10, "div" );
            body.AddAttribute ( 11, "class", "pf-c-content" );
            body.OpenElement ( 12, "div" );
            body.AddAttribute ( 13, "class", "pf-u-font-size-lg" );
            // The name falls back from UserName to Email to Id. For example, a user with a null
            // UserName and a set Email shows the email.
            body.AddContent ( 14, user.UserName ?? user.Email ?? user.Id );
            body.CloseElement ();
            // Fixed markup with no user data inserted into it.
            body.AddMarkupContent ( 16, "<div class=\"content\"><p>This will delete this user permanently.</p>\r\n<p>Do you want to continue?</p></div>" );
            body.CloseElement ();
         }
      } ) );
      builder.AddComponentReferenceCapture ( 17, reference => modal = (PatternflyActionModal<IdentityUser>)reference );
      builder.CloseComponent ();
   }

   public async Task ConfirmUserDelete ( IdentityUser userToDelete )
   {
      await modal.Show ( userToDelete );
   }

   private async Task DeleteUserProfile ( IdentityUser user )
   {
      // The request is published before the modal is hidden. If publishing throws, the modal stays
      // open.
      await EventBus.PublishAsync ( new DeleteUserMessage ( user ) );
      await modal.Hide ();
   }
}
