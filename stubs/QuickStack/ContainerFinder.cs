// Stand-in for QuickStack (another mod): its search for the containers around the player that area quick stack and restock fill from.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuickStackStore
{
    public static class ContainerFinder
    {
        /// <summary>Every container within range of the point, nearest first.</summary>
        public static List<Container> FindContainersInRange(Vector3 point, float range)
        {
            return Object.FindObjectsOfType<Container>().Where(c => Vector3.Distance(c.transform.position, point) <= range)
                .OrderBy(c => Vector3.Distance(c.transform.position, point)).ToList();
        }
    }
}
