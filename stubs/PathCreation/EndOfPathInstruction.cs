// Stand-in of the PathCreation library (own code, written from its callers in src): what a distance past either
// end of a path maps to.
namespace PathCreation
{
    public enum EndOfPathInstruction
    {
        Loop,    // wraps round: distance modulo the length
        Reverse, // ping-pongs back and forth along the path
        Stop     // held at the start or the end
    }
}
