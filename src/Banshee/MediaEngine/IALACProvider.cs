/*
 * Declares a contract for toggling ALAC output and pulling its data.
 */
namespace Banshee.MediaEngine
{
    public interface IALACProvider
    {
		bool ALACOutputEnabled { get; set; }
		void ALACOutputGetData (byte[] data, ref int size, ref ulong pos);
    }
}
