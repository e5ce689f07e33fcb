/*
 * Named clash test holding its groups; ClashCount sums group items on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evdefen.Commands.Collisions
{
    public class ClashTest
    {
        public string InstanceKey { get; set; }
        public string Name { get; set; }
        public int ClashCount => Groups.Sum(x => x.Items.Count);

        public List<ClashGroup> Groups { get; } = new List<ClashGroup>();
    }
}
