// Stand-in for the Windows Runtime's Windows.Foundation, for builds off Windows:
// the event handler type that the frame reader's FrameArrived uses.

namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
