/*
 * Holds one sampled point as three single-precision coordinates.
 */
namespace Structs
{
  public struct Point3D
  {
    public float x;
    public float y;
    public float z;
  }
}
