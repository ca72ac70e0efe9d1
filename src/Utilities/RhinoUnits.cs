using System;
using Rhino;
using Rhino.Geometry;

namespace SpacePortRhino7
{
    public static class RhinoUnits
    {
        //converts a length in the active model's units to centimetres
        public static double SystemUnitsToCentimeters(double length)
        {
            return length * RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Centimeters);
        }

        //width along X and length along Y of a bounding box, in centimetres
        public static Tuple<double, double> GetDimensionsInCentimeters(BoundingBox boundingBox)
        {
            if (!boundingBox.IsValid)
            {
                return Tuple.Create(0.0, 0.0);
            }
            return Tuple.Create(SystemUnitsToCentimeters(boundingBox.Max.X - boundingBox.Min.X),
                                SystemUnitsToCentimeters(boundingBox.Max.Y - boundingBox.Min.Y));
        }

        //width and length of all objects in the active model, block instances counted where they are placed
        public static Tuple<double, double> GetSceneBoundaryDimensions()
        {
            var sceneBox = BoundingBox.Empty;
            foreach (var rhinoObject in RhinoDoc.ActiveDoc.Objects)
            {
                sceneBox.Union(rhinoObject.Geometry.GetBoundingBox(true));
            }
            return GetDimensionsInCentimeters(sceneBox);
        }
    }
}
