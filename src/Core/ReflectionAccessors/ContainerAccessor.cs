/*
 * Reads three private fields of the game's Container (its network view, last revision and in-use
 * flag) through Harmony field references made once for the class. The getters only read.
 * ContainerService and LoadedContainerService use the network view to reach a container's saved
 * data and to check who owns it.
 */
using HarmonyLib;

namespace GalneTix.Core.ReflectionAccessors
{
    internal static class ContainerAccessor
    {
        private static readonly AccessTools.FieldRef<Container, ZNetView> NetView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, uint> LastRevision =
            AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
        private static readonly AccessTools.FieldRef<Container, bool> InUse =
            AccessTools.FieldRefAccess<Container, bool>("m_inUse");

        internal static ZNetView GetNetView(Container container)
        {
            return NetView(container);
        }

        internal static uint GetLastRevision(Container container)
        {
            return LastRevision(container);
        }

        internal static bool GetInUse(Container container)
        {
            return InUse(container);
        }
    }
}
