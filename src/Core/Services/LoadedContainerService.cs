using System.Collections.Generic;
using GalneTix.Core.ReflectionAccessors;

namespace GalneTix.Core.Services
{
    /// <summary>
    /// The supported containers that are loaded. A piece that leaves the loaded area is destroyed
    /// without OnDestroyed, so destroyed entries are dropped before sizes are applied: their data
    /// may already belong to the piece's next instance.
    /// </summary>
    internal static class LoadedContainerService
    {
        private static readonly HashSet<Container> Containers = new HashSet<Container>();

        /// <summary>
        /// Awake and every successful Load register, so registering twice changes nothing.
        /// </summary>
        internal static void Register(Container container)
        {
            Containers.Add(container);
        }

        internal static void Unregister(Container container)
        {
            Containers.Remove(container);
        }

        internal static bool TryGetContainer(Inventory inventory, out Container container)
        {
            foreach (Container loaded in Containers)
            {
                if (loaded.GetInventory() == inventory)
                {
                    container = loaded;
                    return true;
                }
            }

            container = null;
            return false;
        }

        /// <summary>
        /// Only the owning peer resizes. An open panel then follows the new size.
        /// </summary>
        internal static void ApplyConfiguration()
        {
            Containers.RemoveWhere(container => container == null);
            foreach (Container container in Containers)
            {
                ZNetView netView = ContainerAccessor.GetNetView(container);
                if (netView != null && netView.IsValid() && netView.IsOwner())
                {
                    ContainerService.ApplyConfiguredCapacity(container);
                }
            }

            ContainerInventoryUiPatch.RefreshLayout();
        }
    }
}
