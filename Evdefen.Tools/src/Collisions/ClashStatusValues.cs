/*
 * Shared list of the four ClashStatus values, ordered Active, Checked, Approved, Fixed.
 */
using System.Collections.Generic;

namespace Evdefen.Commands.Collisions
{
    public static class ClashStatusValues
    {
        public static List<ClashStatus> All { get; } = new List<ClashStatus>
        {
            ClashStatus.Active,
            ClashStatus.Checked,
            ClashStatus.Approved,
            ClashStatus.Fixed
        };
    }
}
