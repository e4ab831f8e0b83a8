// Placeholders for namespaces that src/ imports but takes no type from (one empty type each).
namespace BepInEx.Configuration
{
    public sealed class ConfigurationPlaceholder
    {
    }
}

namespace RoR2.Networking
{
    public sealed class NetworkingPlaceholder
    {
    }
}

namespace RoR2.Audio
{
    public sealed class AudioPlaceholder
    {
    }
}

namespace RoR2.Orbs
{
    public sealed class OrbsPlaceholder
    {
    }
}

namespace RoR2.EntityLogic
{
    public sealed class EntityLogicPlaceholder
    {
    }
}

namespace RoR2.Navigation
{
    public sealed class NavigationPlaceholder
    {
    }
}

namespace R2API.ContentManagement
{
    public sealed class ContentManagementPlaceholder
    {
    }
}
