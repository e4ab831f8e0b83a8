// Placeholders for namespaces that src/ imports but takes no type from (one empty type each).
namespace BepInEx.Configuration
{
    internal sealed class ConfigurationPlaceholder
    {
    }
}

namespace RoR2.Networking
{
    internal sealed class NetworkingPlaceholder
    {
    }
}

namespace RoR2.Audio
{
    internal sealed class AudioPlaceholder
    {
    }
}

namespace RoR2.Orbs
{
    internal sealed class OrbsPlaceholder
    {
    }
}

namespace RoR2.EntityLogic
{
    internal sealed class EntityLogicPlaceholder
    {
    }
}

namespace RoR2.Navigation
{
    internal sealed class NavigationPlaceholder
    {
    }
}

namespace R2API.ContentManagement
{
    internal sealed class ContentManagementPlaceholder
    {
    }
}
