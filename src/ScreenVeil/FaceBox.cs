namespace ScreenVeil;

/// <summary>A face the camera found, each side a fraction of the frame, so the judge works at any frame size.</summary>
public readonly record struct FaceBox(double X, double Y, double Width, double Height);
