namespace Gallerel.CloudFiles
{
	///<summary>
	/// The connection that an upload to Cloud Files is sent through. It is handed in by
	/// the library's caller, and given to the progress callback as its sender.
	///</summary>
	public interface IConnection
	{
	}
}
