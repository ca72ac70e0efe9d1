/*
 * Lists block instances in the document and walks the instances nested in their block definitions,
 * multiplying transforms down the chain and printing the combined matrix for deeper levels.
 * RunCommand calls PrintInstanceInfo, which starts ProcessInstanceInfo from the identity at depth
 * 0.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace SpacePortRhino7.Commands
{
    public class TraverseBlockHierarchy : Command
    {
        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed command object.
        /// </summary>
        public static TraverseBlockHierarchy Instance { get; private set; }

        public override string EnglishName => "SF_TraverseBlockHierarchy";

        public TraverseBlockHierarchy()
        {
            Instance = this;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            PrintInstanceInfo(doc);
            return Result.Success;
        }

        public void PrintInstanceInfo(RhinoDoc doc)
        {
            foreach (var rhinoObject in doc.Objects)
            {
                if (rhinoObject.ObjectType == ObjectType.InstanceReference)
                {
                    if (rhinoObject is InstanceObject instanceObject)
                    {
                        // Top-level instances start from the identity, so their combined transform
                        // is just their own InstanceXform.
                        ProcessInstanceInfo(instanceObject, Transform.Identity, 0);
                    }
                }
            }
        }

        private void ProcessInstanceInfo(InstanceObject instanceObject, Transform parentTransform, int depth)
        {
            // The parent sits on the left, so the child's placement applies first and the parent's
            // after: a child moved by (1,0,0) inside a parent scaled by 2 lands at (2,0,0).
            Transform currentTransform = parentTransform * instanceObject.InstanceXform;

            // Print instance name and transformation matrix only if depth > 1
            if (depth > 1)
            {
                // Depth 0 is the top-level instance and depth 1 its direct child, so only
                // grandchildren and deeper are printed.
                RhinoApp.WriteLine($"Depth: {depth}, Instance Name: {instanceObject.Name}, Transformation Matrix: {TransformToString(currentTransform)}");
            }

            // Get the instances referenced by this instance
            var referencedDef = instanceObject.Document.InstanceDefinitions[instanceObject.InstanceDefinition.Index];
            if (referencedDef != null)
            {
                foreach (var objId in referencedDef.GetObjectIds())
                {
                    var obj = instanceObject.Document.Objects.FindId(objId);
                    if (obj != null && obj.ObjectType == ObjectType.InstanceReference)
                    {
                        ProcessInstanceInfo(obj as InstanceObject, currentTransform, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Row-major from M00 to M33, with commas between columns and semicolons between rows.
        /// </summary>
        private string TransformToString(Transform xform)
        {
            return $"[{xform.M00}, {xform.M01}, {xform.M02}, {xform.M03}; " +
                   $"{xform.M10}, {xform.M11}, {xform.M12}, {xform.M13}; " +
                   $"{xform.M20}, {xform.M21}, {xform.M22}, {xform.M23}; " +
                   $"{xform.M30}, {xform.M31}, {xform.M32}, {xform.M33}]";
        }
    }
}
