using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Evdefen.Tests.Openings
{
    /// <summary>Stand-in models for the cube and opening tools; sizes are given in millimetres.</summary>
    internal static class OpeningModels
    {
        public static readonly string[] CubeNames = { "Ширина", "Высота", "Толщина стены" };
        public static readonly string[] OpeningNames = { "ADSK_Отверстие_Ширина", "ADSK_Отверстие_Высота", "ADSK_Толщина стены" };

        public static double Ft(double mm) { return mm / 304.8; }

        public static XYZ Mm(double x, double y, double z) { return new XYZ(Ft(x), Ft(y), Ft(z)); }

        public static FamilySymbol Symbol(Document doc, string family)
        {
            var owner = doc.Add(new Family { Name = family, FamilyCategory = Category.Of(BuiltInCategory.OST_GenericModel) });
            var symbol = doc.Add(new FamilySymbol { Name = "Тип 1", FamilyId = owner.Id, Category = Category.Of(BuiltInCategory.OST_GenericModel) });
            symbol.Activate();
            return symbol;
        }

        /// <summary>
        /// A wall cube or opening placed at the middle of its bottom edge, along X, through the wall along Y,
        /// with its width, height and depth parameters (names in that order).
        /// </summary>
        public static FamilyInstance WallBox(Document doc, FamilySymbol symbol, Level level, double x, double z, double width, double height, double depth, string[] names)
        {
            var box = doc.Create.NewFamilyInstance(Mm(x, 0, z), symbol, null, level, StructuralType.NonStructural);
            box.ModelBox = new BoundingBoxXYZ { Min = Mm(x - width / 2, -depth / 2, z), Max = Mm(x + width / 2, depth / 2, z + height) };
            box.AddParameter(names[0], StorageType.Double).Set(Ft(width));
            box.AddParameter(names[1], StorageType.Double).Set(Ft(height));
            box.AddParameter(names[2], StorageType.Double).Set(Ft(depth));
            return box;
        }

        /// <summary>A 200 mm wall along X from 0 to the length, 3000 mm high, with its wall group parameter.</summary>
        public static Wall Wall(Document doc, double length, string group)
        {
            var wall = doc.Add(new Wall
            {
                Location = new LocationCurve(Line.CreateBound(Mm(0, 0, 0), Mm(length, 0, 0))),
                Width = Ft(200), BaseElevation = 0, Height = Ft(3000), Orientation = XYZ.BasisY.Negate(),
                Category = Category.Of(BuiltInCategory.OST_Walls)
            });
            wall.AddParameter("Группа модели", StorageType.String).Set(group);
            return wall;
        }

        /// <summary>A concrete slab over the plan from -1000 to the length along X and ±1000 along Y.</summary>
        public static Floor Slab(Document doc, double length, double bottom, double top)
        {
            var floor = doc.Add(new Floor
            {
                ModelBox = new BoundingBoxXYZ { Min = Mm(-1000, -1000, bottom), Max = Mm(length + 1000, 1000, top) },
                Category = Category.Of(BuiltInCategory.OST_Floors)
            });
            floor.AddParameter("Группа модели", StorageType.String).Set("Монолит");
            return floor;
        }
    }
}
