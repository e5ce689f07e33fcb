// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The parameters of a family document.</summary>
    public class FamilyManager
    {
        private readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
        private int _nextId = 1;

        internal FamilyManager() { }

        public IList<FamilyParameter> Parameters { get { return _parameters.ToList(); } }

        /// <summary>
        /// This stub needs no open transaction, whereas Revit throws when a family parameter is
        /// added outside one.
        /// </summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            return Add(parameterName, isInstance, null, groupTypeId, specTypeId);
        }

        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
        {
            return Add(familyDefinition.Name, isInstance, familyDefinition.GUID, groupTypeId, familyDefinition.GetDataType());
        }

        /// <summary>Adds a family parameter (shared when a GUID is given); the name must be new.</summary>
        internal FamilyParameter Add(string name, bool isInstance, Guid? guid = null, ForgeTypeId groupTypeId = null, ForgeTypeId specTypeId = null)
        {
            if (_parameters.Any(p => string.Equals(p.Definition.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name is already in use.");
            var definition = new Definition(name);
            if (groupTypeId != null) definition.GroupType = groupTypeId;
            if (specTypeId != null) definition.DataType = specTypeId;
            var parameter = new FamilyParameter(new ElementId(_nextId++), definition, isInstance, guid);
            _parameters.Add(parameter);
            return parameter;
        }

        public void RemoveParameter(FamilyParameter familyParameter)
        {
            if (!_parameters.Remove(familyParameter))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not in this family.");
        }

        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            if (!_parameters.Contains(familyParameter))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not in this family.");
            // Any formula text is stored without being parsed, and null or empty clears it; Revit
            // throws on a formula it cannot parse.
            familyParameter.Formula = string.IsNullOrEmpty(formula) ? null : formula;
        }

        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter)
        {
            return _parameters.FirstOrDefault(p => p.Associated.Contains(elementParameter));
        }
    }
}
