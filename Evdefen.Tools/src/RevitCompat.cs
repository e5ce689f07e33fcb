/*
 * Converts parameter definitions' data types and groups to and from string keys (the TypeId of a
 * ForgeTypeId). It also builds shared and family parameter definitions from those keys, so callers
 * store and compare plain strings instead of type objects.
 */
using Autodesk.Revit.DB;

namespace Evdefen.Commands {

    internal static class RevitCompat {

        // Идентификатор типа данных — в обеих версиях именно он, а не объект.
        public static string DataTypeKey( Definition definition ) {
            return definition.GetDataType()?.TypeId ?? "";
        }

        /// <summary>
        /// Returns a readable type name: a missing or empty type is shown as text, a spec gets its
        /// localized label, and any other type shows its raw key. If any of that throws, the raw
        /// key is returned instead.
        /// </summary>
        public static string DataTypeLabel( Definition definition ) {
            try {
                var type = definition.GetDataType();
                if ( type == null || string.IsNullOrEmpty( type.TypeId ) )
                    return "Текст";
                return SpecUtils.IsSpec( type ) ? LabelUtils.GetLabelForSpec( type ) : type.TypeId;
            } catch {
                return DataTypeKey( definition );
            }
        }

        /// <summary>
        /// True only when the definition's data type equals the material reference spec.
        /// </summary>
        public static bool IsMaterial( Definition definition ) {
            return SpecTypeId.Reference.Material.Equals( definition.GetDataType() );
        }

        public static string GroupKey( Definition definition ) {
            return definition.GetGroupTypeId()?.TypeId ?? "";
        }

        /// <summary>
        /// The key should be a TypeId of the kind DataTypeKey returns, since it is wrapped back
        /// into a ForgeTypeId unchanged.
        /// </summary>
        public static ExternalDefinitionCreationOptions DefinitionOptions(
                string name, string dataTypeKey ) {
            return new ExternalDefinitionCreationOptions( name, new ForgeTypeId( dataTypeKey ) );
        }

        public static ExternalDefinitionCreationOptions TextDefinitionOptions( string name ) {
            return new ExternalDefinitionCreationOptions( name, SpecTypeId.String.Text );
        }

        // Добавление в семейство: и тип данных, и группа идут идентификаторами.
        public static FamilyParameter AddFamilyParameter( FamilyManager manager, string name,
                string groupKey, string dataTypeKey, bool instance ) {
            return manager.AddParameter( name, new ForgeTypeId( groupKey ), new ForgeTypeId( dataTypeKey ), instance );
        }

        public static FamilyParameter AddFamilyParameter( FamilyManager manager,
                ExternalDefinition definition, string groupKey, bool instance ) {
            return manager.AddParameter( definition, new ForgeTypeId( groupKey ), instance );
        }
    }
}
