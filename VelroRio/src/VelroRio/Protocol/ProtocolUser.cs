/*
 * A ProtocolBase subclass adding no members beyond an empty constructor.
 */
namespace VelroRio.Protocol
{
	internal class ProtocolUser : ProtocolBase
	{
		public ProtocolUser()
		{
		}
	}
}
