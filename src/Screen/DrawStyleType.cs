/*
 * Drawing tool kinds stored as a byte; ERASER takes the top value, 255.
 */
namespace LansaLin.Screen
{
	internal enum DrawStyleType : byte
	{
		NONE = 0,
		FOLLOW = 1,
		LINE = 2,
		RECT = 3,
		ELLIPSE = 4,
		F_RECT = 5,
		F_ELLIPSE = 6,
		TEXT = 7,
		ARROW = 8,
		ERASER = 255,
	}
}
