/*
 * Shows a modal form for changing a user's email and, once the form passes validation, publishes a
 * change request on the event bus. The render tree is built by hand: the modal's header, a body
 * with the current and new email fields, a footer with Save and Cancel, and a captured reference
 * to the modal. A caller opens it with ChangeUserEmail, which stores the user, builds a fresh
 * model seeded with the current email, re-renders and then shows the modal. Submit and Cancel both
 * go through the same captured modal reference. The field checks come from data annotations on the
 * model.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Soltelin.Patternfly.Components.Actions;
using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.Form;
using Soltelin.Patternfly.Components.Modal;
using RadZen.Common.UI.Components;
using RadZen.Identity.Core.Messages;
using RadZen.Identity.Core.Models;

namespace RadZen.Identity.UI.Components.UserManagement;

public class ChangeEmailModal : RadzenComponentBase
{
    /// <summary>
    /// Assigned by the reference capture at the end of BuildRenderTree, so it stays null until the
    /// first render has run. ChangeUserEmail, Submit and the Cancel button all call through it.
    /// </summary>
    PatternflyEditModal modal;
    /// <summary>
    /// ChangeUserEmail replaces this object rather than editing it, so text typed for one user does
    /// not carry over to the next.
    /// </summary>
    ChangeEmailModel model = new ();
    /// <summary>
    /// Set only by ChangeUserEmail. While it is null, Submit publishes nothing.
    /// </summary>
    IdentityUser user;

    protected override void BuildRenderTree ( RenderTreeBuilder builder )
    {
        builder.OpenComponent<PatternflyEditModal> ( 0 );
        builder.AddAttribute ( 1, "CreateOnShow", true );
        builder.AddAttribute ( 2, "Model", model );
        // Submit is wired to the modal's valid-submit callback, and the Save button below triggers
        // it because its type is submit.
        builder.AddAttribute ( 3, "OnValidSubmit", EventCallback.Factory.Create<EditContext> ( this, Submit ) );
        builder.AddAttribute ( 4, "Annotations", (RenderFragment)( annotations =>
        {
            annotations.OpenComponent<DataAnnotationsValidator> ( 5 );
            annotations.CloseComponent ();
        } ) );
        builder.AddAttribute ( 6, "Header", (RenderFragment)( header =>
        {
            header.AddContent ( 7, "Change user email" );
        } ) );
        builder.AddAttribute ( 8, "Body", (RenderFragment)( body =>
        {
            body.OpenComponent<PatternflyValidationSummary> ( 9 );
            body.AddAttribute ( 10, "Class", "pf-u-mb-md" );
            body.CloseComponent ();

            body.OpenComponent<PatternflyForm> ( 12 );
            body.AddAttribute ( 13, "Class", "pf-u-my-md" );
            body.AddAttribute ( 14, "ChildContent", (RenderFragment)( form =>
            {
                form.OpenComponent<PatternflyFieldGroup> ( 15 );
                form.AddAttribute ( 16, "Label", "Current Email" );
                form.AddAttribute ( 17, "Name", "Email" );
                form.AddAttribute ( 18, "Editors", (RenderFragment)( editors =>
                {
                    editors.OpenComponent<PatternflyInputText> ( 19 );
                    // The current email is read-only, but it stays bound so the value seeded by
                    // ChangeUserEmail is part of the model that gets validated.
                    editors.AddAttribute ( 20, "disabled", "true" );
                    editors.AddAttribute ( 21, "Value", model.Email );
                    editors.AddAttribute ( 22, "ValueChanged", EventCallback.Factory.Create<string> ( this, value => { model.Email = value; } ) );
                    // The input and the ValidationMessage below use the same () => model.Email
                    // expression, so both refer to the same field. Because the lambda reads the
                    // model field, it follows the model after ChangeUserEmail replaces it.
                    editors.AddAttribute ( 23, "ValueExpression", (Expression<Func<string>>)( () => model.Email ) );
                    editors.CloseComponent ();

                    editors.OpenElement ( 25, "p" );
                    editors.AddAttribute ( 26, "class", "pf-c-form__helper-text pf-m-error" );
                    editors.AddAttribute ( 27, "aria-live", "polite" );
                    // Shows only the errors for the field given in For, inside the error helper
                    // paragraph.
                    editors.OpenComponent<ValidationMessage<string>> ( 28 );
                    editors.AddAttribute ( 29, "For", (Expression<Func<string>>)( () => model.Email ) );
                    editors.CloseComponent ();
                    editors.CloseElement ();
                } ) );
                form.CloseComponent ();

                form.OpenComponent<PatternflyFieldGroup> ( 31 );
                form.AddAttribute ( 32, "Label", "New Email" );
                form.AddAttribute ( 33, "Name", "NewEmail" );
                form.AddAttribute ( 34, "Editors", (RenderFragment)( editors =>
                {
                    editors.OpenComponent<PatternflyInputText> ( 35 );
                    editors.AddAttribute ( 36, "Value", model.NewEmail );
                    editors.AddAttribute ( 37, "ValueChanged", EventCallback.Factory.Create<string> ( this, value => { model.NewEmail = value; } ) );
                    editors.AddAttribute ( 38, "ValueExpression", (Expression<Func<string>>)( () => model.NewEmail ) );
                    editors.CloseComponent ();

                    editors.OpenElement ( 40, "p" );
                    editors.AddAttribute ( 41, "class", "pf-c-form__helper-text pf-m-error" );
                    editors.AddAttribute ( 42, "aria-live", "polite" );
                    editors.OpenComponent<ValidationMessage<string>> ( 43 );
                    editors.AddAttribute ( 44, "For", (Expression<Func<string>>)( () => model.NewEmail ) );
                    editors.CloseComponent ();
                    editors.CloseElement ();
                } ) );
                form.CloseComponent ();
            } ) );
            body.CloseComponent ();
        } ) );
        builder.AddAttribute ( 45, "Footer", (RenderFragment)( footer =>
        {
            footer.OpenComponent<PatternflyActionList> ( 46 );
            footer.AddAttribute ( 47, "ChildContent", (RenderFragment)( actions =>
            {
                actions.OpenComponent<PatternflyAction> ( 48 );
                actions.AddAttribute ( 49, "Color", ButtonColor.Primary );
                actions.AddAttribute ( 50, "Type", "submit" );
                actions.AddAttribute ( 51, "ChildContent", (RenderFragment)( content => content.AddContent ( 52, "Save" ) ) );
                actions.CloseComponent ();

                actions.OpenComponent<PatternflyAction> ( 54 );
                actions.AddAttribute ( 55, "Color", ButtonColor.Secondary );
                // Cancel hides the modal without publishing anything. Whatever was typed stays in
                // the model until the next ChangeUserEmail replaces it.
                actions.AddAttribute ( 56, "Clicked", EventCallback.Factory.Create<MouseEventArgs> ( this, () => modal.Hide () ) );
                actions.AddAttribute ( 57, "ChildContent", (RenderFragment)( content => content.AddContent ( 58, "Cancel" ) ) );
                actions.CloseComponent ();
            } ) );
            footer.CloseComponent ();
        } ) );
        // The modal reference is captured during rendering. That is why modal must not be used
        // before the first render.
        builder.AddComponentReferenceCapture ( 59, reference => modal = (PatternflyEditModal)reference );
        builder.CloseComponent ();
    }

    public async Task ChangeUserEmail ( IdentityUser user )
    {
        this.user = user;
        model = new ChangeEmailModel
        {
            Email = user.Email
        };

        // Re-renders so the modal receives the new model as its Model parameter. The yield gives
        // that queued render a chance to run before Show, so the modal does not open with the
        // previous model.
        StateHasChanged ();
        await Task.Yield ();

        await modal.Show ();
    }

    private async Task Submit ()
    {
        // Guards against a submit before any user was set and against an empty new email. For
        // example, if NewEmail is "", nothing is published and the modal stays open.
        if (user != null && !string.IsNullOrEmpty(model.NewEmail))
        {
            // The request is published before the modal is hidden. If publishing throws, Hide is
            // never reached.
            await EventBus.PublishAsync(new ChangeEmailMessage(user, model.NewEmail));
            await modal.Hide();
        }
    }
}
