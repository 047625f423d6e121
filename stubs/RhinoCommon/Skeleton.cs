// Stand-in for the host's API (RhinoCommon): type declarations; members live in the other files.
namespace Rhino
{
  public static partial class RhinoApp { }
  public partial class RhinoDoc { }
  public static partial class RhinoMath { }
}
namespace Rhino.ApplicationSettings { public static partial class AppearanceSettings { } }
namespace Rhino.Collections { public partial class Point3dList { } }
namespace Rhino.Commands
{
  public abstract partial class Command { }
  /// <summary>
  /// Only four of RhinoCommon's results, at its values; results such as ExitRhino are absent.
  /// </summary>
  public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
  /// <summary>
  /// RhinoCommon also has Scripted = 1; only Interactive exists here.
  /// </summary>
  public enum RunMode { Interactive = 0 }
  [System.Flags] public enum Style { None = 0, ScriptRunner = 2 }
  [System.AttributeUsage(System.AttributeTargets.Class)]
  public partial class CommandStyleAttribute : System.Attribute { }
}
namespace Rhino.Display
{
  public partial class DisplayConduit { }
  public partial class DrawEventArgs : System.EventArgs { }
  public partial class DisplayPipeline { }
  public partial class DisplayMaterial { }
  public partial class DisplayModeDescription { }
  public partial class RhinoView { }
  public partial class RhinoViewport { }
}
namespace Rhino.DocObjects
{
  public partial class RhinoObject { }
  public partial class ObjRef { }
  public partial class ObjectAttributes { }
  public partial class Layer { }
  public partial class DimensionStyle { }
  /// <summary>
  /// A subset of RhinoCommon's object types with its bit values; kinds such as SubD and PointSet
  /// are absent.
  /// </summary>
  [System.Flags] public enum ObjectType : uint { None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Annotation = 0x200, TextDot = 0x2000, PolysrfFilter = 0x200000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF }
}
namespace Rhino.DocObjects.Tables
{
  public partial class ObjectTable { }
  public partial class LayerTable { }
  public partial class ViewTable { }
}
namespace Rhino.Geometry
{
  public partial struct Point3d { }
  public partial struct Point2d { }
  public partial struct Vector3d { }
  public partial struct Vector2d { }
  public partial struct Plane { }
  public partial struct Transform { }
  public partial struct Box { }
  public partial struct BoundingBox { }
  public partial struct Line { }
  public partial struct Interval { }
  public partial class Polyline { }
  public abstract partial class GeometryBase { }
  public partial class Curve : GeometryBase { }
  public partial class PolylineCurve : Curve { }
  public partial class LineCurve : Curve { }
  public partial class NurbsCurve : Curve { }
  public partial class Surface : GeometryBase { }
  public partial class Brep : GeometryBase { }
  public partial class Extrusion : Surface { }
  public partial class Mesh : GeometryBase { }
  public partial class Point : GeometryBase { }
  public partial class TextDot : GeometryBase { }
  public abstract partial class AnnotationBase : GeometryBase { }
  public partial class TextEntity : AnnotationBase { }
  public partial class BrepFace : Surface { }
  public partial class BrepVertex : Point { }
  public partial struct Circle { }
  public partial struct Rectangle3d { }
  public partial struct ControlPoint { }
  public partial class AreaMassProperties { }
  public partial class MeshingParameters { }
}
namespace Rhino.Geometry.Collections { public partial class BrepFaceList { } public partial class BrepVertexList { } public partial class BrepSurfaceList { } public partial class NurbsCurvePointList { } }
namespace Rhino.Geometry.Intersect { public static partial class Intersection { } public partial class CurveIntersections { } }
namespace Rhino.FileIO { internal class Placeholder { } }
namespace Rhino.IO { internal class Placeholder { } }
namespace Rhino.Input.Custom
{
  public partial class GetBaseClass { }
  public partial class GetObject : GetBaseClass { }
  public partial class GetOption : GetBaseClass { }
  public partial class GetNumber : GetBaseClass { }
  public partial class GetInteger : GetBaseClass { }
  public partial class GetString : GetBaseClass { }
}
namespace Rhino.PlugIns { public abstract partial class PlugIn { } }
namespace Rhino.UI
{
  public static partial class RhinoEtoApp { }
  public static partial class Dialogs { }
}
namespace Rhino.UI.Gumball { internal class Placeholder { } }
