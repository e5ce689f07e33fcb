namespace Evdefen.Commands.ProjectCleanup
{
    partial class ProjectCleanupWindow
    {
    }
}
