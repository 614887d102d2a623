/*
 * Shape contract: a center, the current points and a read-only oriPoints array, all of type
 * Vector2.
 */
namespace JalvaDor.Geometry.LockStep
{
    public interface Ploy
    {
        Vector2 Center { get; set; }
        Vector2[] pointers { get; set; }

        Vector2[] oriPoints { get; }
    }
}
