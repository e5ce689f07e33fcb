// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB.ExternalService
{
    /// <summary>The id of an external service, compared by its GUID.</summary>
    public class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid) { Guid = guid; }

        internal Guid Guid { get; }

        public override bool Equals(object obj)
        {
            var other = obj as ExternalServiceId;
            return other != null && other.Guid == Guid;
        }

        public override int GetHashCode() { return Guid.GetHashCode(); }
    }
}
