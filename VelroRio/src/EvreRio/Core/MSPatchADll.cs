/*
 * Declares MSPatchADll as an empty public class with no members.
 */
namespace EvreRio.Core
{
    public class MSPatchADll
    {
    }
}
