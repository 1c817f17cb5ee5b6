// Stand-in of the PathCreation library (own code, written from its callers in src): the space a path is laid out in.
namespace PathCreation
{
    public enum PathSpace
    {
        xyz
    }
}
