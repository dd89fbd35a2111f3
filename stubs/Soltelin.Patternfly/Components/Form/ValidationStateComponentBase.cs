// Stand-in for Soltelin.Patternfly (not served): re-renders the validation components when the EditForm's messages change.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Soltelin.Patternfly.Components.Form
{
    public abstract class ValidationStateComponentBase : PatternflyComponentBase, IDisposable
    {
        [CascadingParameter] protected EditContext EditContext { get; set; }

        private EditContext subscribed;

        protected override void OnParametersSet()
        {
            if (EditContext != subscribed)
            {
                Dispose();
                subscribed = EditContext;
                if (subscribed != null)
                {
                    subscribed.OnValidationStateChanged += ValidationStateChanged;
                }
            }
        }

        private void ValidationStateChanged(object sender, ValidationStateChangedEventArgs e) => StateHasChanged();

        public void Dispose()
        {
            if (subscribed != null)
            {
                subscribed.OnValidationStateChanged -= ValidationStateChanged;
            }
        }
    }
}
