// Namespaces the processors import; nothing in them is used.
namespace Soltelin.Common.Generate.Extensions { }
namespace Soltelin.Common.Helpers { }
