namespace Rhino.Geometry { public struct Point3d { } }
