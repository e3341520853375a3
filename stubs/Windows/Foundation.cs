/*
 * Stands in for the WinRT value types and delegate (Windows.Foundation, Windows.Graphics,
 * Windows.UI) that the capture API uses.
 */
namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics {
    public struct SizeInt32 {
        public int Width;
        public int Height;
    }

    public struct DisplayId {
        public ulong Value;
    }
}

namespace Windows.UI {
    public struct WindowId {
        public ulong Value;
    }
}
