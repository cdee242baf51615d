// Stand-in for Windows' Bluetooth LE API (Windows.Foundation), not the Windows Runtime itself.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
