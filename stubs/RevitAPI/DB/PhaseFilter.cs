// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class PhaseFilter : Element
    {
        /// <summary>Presentation per status; a status not listed is shown.</summary>
        internal readonly Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation> Presentations = new Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation>();

        public PhaseStatusPresentation GetPhaseStatusPresentation(ElementOnPhaseStatus status)
        {
            PhaseStatusPresentation presentation;
            return Presentations.TryGetValue(status, out presentation) ? presentation : default(PhaseStatusPresentation);
        }
    }
}
