// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Converts between internal units (feet) and the units the add-in names.</summary>
    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) { return value / FeetIn(unit); }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) { return value * FeetIn(unit); }

        /// <summary>How many of the unit make one foot.</summary>
        private static double FeetIn(ForgeTypeId unit)
        {
            if (UnitTypeId.Millimeters.Equals(unit)) return 304.8;
            throw new Autodesk.Revit.Exceptions.ArgumentException("Unit " + unit + " is not known to the stand-in.");
        }
    }
}
