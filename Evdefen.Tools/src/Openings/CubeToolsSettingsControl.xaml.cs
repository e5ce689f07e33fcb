namespace Evdefen.Commands.Openings
{
    public partial class CubeToolsSettingsControl
    {
    }
}
