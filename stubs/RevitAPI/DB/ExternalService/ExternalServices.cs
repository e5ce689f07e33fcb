// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB.ExternalService
{
    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            private static readonly ExternalServiceId DirectContext3D = new ExternalServiceId(new Guid("0a1b2c3d-0000-4000-8000-00000000d3d0"));

            public static ExternalServiceId DirectContext3DService { get { return DirectContext3D; } }
        }
    }
}
