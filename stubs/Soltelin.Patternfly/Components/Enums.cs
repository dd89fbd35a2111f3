// Stand-in for Soltelin.Patternfly (not served): the enums of the components, as the callers name them.
namespace Soltelin.Patternfly.Components.Alert
{
    public enum AlertColor { Success, Warning, Danger }
}

namespace Soltelin.Patternfly.Components.Button
{
    public enum ButtonColor { Default, Primary, Secondary, Plain, Link, Danger, Warning, Control }
}

namespace Soltelin.Patternfly.Components.Dropdown
{
    public enum DropdownStyle { Kebab }
}

namespace Soltelin.Patternfly.Components.Label
{
    public enum LabelColor { Grey, Green, Cyan, Red, Orange, Blue }
}

namespace Soltelin.Patternfly.Components.Modal
{
    public enum ConfirmationEnum { Danger }
}

namespace Soltelin.Patternfly.Components.Page
{
    public enum SectionColor { Light }
}

namespace Soltelin.Patternfly.Components.Toolbar
{
    public enum ToolbarItemType { Item, SearchFilter }

    public enum ToolbarGroupType { ButtonGroup }
}
