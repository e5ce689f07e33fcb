// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>A server that draws into views; the host asks it whether and what to draw.</summary>
    public interface IDirectContext3DServer : Autodesk.Revit.DB.ExternalService.IExternalServer
    {
        string GetApplicationId();

        string GetSourceId();

        bool UsesHandles();

        bool UseInTransparentPass(View view);

        bool CanExecute(View view);

        Outline GetBoundingBox(View view);

        void RenderScene(View view, DisplayStyle displayStyle);
    }
}
