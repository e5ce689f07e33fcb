using System.Collections.Generic;

namespace Evdefen.Commands.Reveals
{
    /// <summary>
    /// Выбор из окна откосов: типы, область и «Углубление».
    /// </summary>
    public sealed class RevealRunOptions
    {
        /// <summary>
        /// Id of the outer reveal type; zero or less means outer reveals are not placed.
        /// </summary>
        public int OuterTypeId { get; set; }
        /// <summary>
        /// Id of the inner reveal type; zero or less means inner reveals are not placed.
        /// </summary>
        public int InnerTypeId { get; set; }
        public RevealScope Scope { get; set; }
        /// <summary>
        /// Explicit window and door ids; null means the openings are taken from Scope.
        /// </summary>
        public List<int> OpeningIds { get; set; }
        public bool Recess { get; set; }
    }
}
