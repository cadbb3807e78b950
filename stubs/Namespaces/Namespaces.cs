// Namespaces that the game imports from outside libraries but takes nothing from. An empty
// namespace exists only in the compilation that declares it, so Game.csproj compiles this file.
namespace DG.Tweening.Core { }
namespace DG.Tweening.Plugins.Options { }
namespace Rackspace.Collections.Immutable.Extensions { }
namespace unity_setting_handles { }
