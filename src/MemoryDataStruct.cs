/*
 * Holds one block of bytes together with its integer address.
 */
namespace SWriter
{
	public class MemoryDataStruct
	{
		public int Address { get; set; }
		public byte[] Data { get; set; }
		public MemoryDataStruct(int address, byte[] data)
		{
			this.Address = address;
			Data = data;
		}
	}
}
