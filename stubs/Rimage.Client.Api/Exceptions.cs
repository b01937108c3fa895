// Stand-in for the exceptions of the Rimage client SDK (Rimage.Client.Api.Exception).
namespace Rimage.Client.Api.Exception
{
    public class CBaseException : global::System.Exception
    {
        internal CBaseException(string message) : base(message) { }
    }

    /// <summary>An asynchronous fault of the connection, or a call the connection cannot serve.</summary>
    public class CSystemException : CBaseException
    {
        internal CSystemException(string message) : base(message) { }
    }
}
