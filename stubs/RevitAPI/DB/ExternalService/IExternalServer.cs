// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB.ExternalService
{
    /// <summary>A server of an external service (IDirectContext3DServer is one).</summary>
    public interface IExternalServer
    {
        Guid GetServerId();

        ExternalServiceId GetServiceId();

        string GetName();

        string GetVendorId();

        string GetDescription();
    }
}
