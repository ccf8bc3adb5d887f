/*
 * Declares SolteRex.ClsSend, an empty public class with no members.
 */
namespace SolteRex
{
    public class ClsSend
    {
    }
}
