/*
 * Keeps a whiteboard as an ordered list of finished shapes and text lines, plus one shape in
 * progress built from mouse events. MouseDown records style, size, colour and start point; moves
 * update the end point and extend freehand paths. MouseUp turns the in-progress state into a list
 * entry through AdoptWhiteBoard. Rendering draws the finished entries in order, then the
 * in-progress preview, then a cursor bitmap that hides after more than a second without movement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LansaLin.Screen {
	/// <summary>
	/// 화이트보드
	/// </summary>
	internal class WhiteBoard : IDisposable {
		/// <summary>
		/// One finished entry: a path with a fill flag or, when path is null, a text line at
		/// location. DotSize is the stroke width for paths and the font size for text.
		/// </summary>
		public class WhiteBoardStruct {
			public PortPath path;
			public bool fill;
			public byte DotSize;
			public Color color;
			public string txt;
			public string FontName;
			public Point location;

			public WhiteBoardStruct() {}
		}
		private bool myIsTeacher;
		private bool myIsMouseDown;

		/// <summary>
		/// May be null; each adder creates it on demand, and Clear and Undo dispose the paths of
		/// the entries they remove.
		/// </summary>
		private LinkedList<WhiteBoardStruct> myWhiteBoard;
		private PortBitmap myMouseCursor;
		/// <summary>
		/// Freehand path under construction; AdoptWhiteBoard moves it into the list, so it is never
		/// disposed twice.
		/// </summary>
		private PortPath myPath4Follow;
		private Point myStartPos;
		private Point myEndPos;
		private DrawStyleType myDrawStyle;
		private byte myDotSize;
		private Color myColor;
		/// <summary>
		/// Last position the cursor was drawn at and the ticks when it changed there; IsCursorOut
		/// compares against these.
		/// </summary>
		private Point myReservePos = new Point(0,0);
		private long myReservePosTicks;

		public WhiteBoard(PortBitmap MouseCursor) {
			myMouseCursor = MouseCursor;
			// AdoptWhiteBoard also leaves style, size, colour and start point in the reset state
			// it uses after each shape.
			AdoptWhiteBoard();
		}
		public void Dispose() {
			ClearWhiteBoard();
			ClearObject();
		}
		private void ClearObject() {
			Utils.SafeDispose<PortPath>(ref myPath4Follow);
		}
		public bool IsEmpty {
			get {
				if(myWhiteBoard != null && myWhiteBoard.Count > 0)
					return false;
				// A press in progress counts as content even before anything is adopted.
				if(myIsMouseDown)
					return false;
				return true;
			}
		}
		public bool IsCursorOut {
			get {
				// True once the end point has matched the last drawn cursor position for over one
				// second: drawn at (10,10), and still there 1.2 s later, the cursor is hidden.
				if(myReservePos == myEndPos) {
					return (DateTime.Now.Ticks-myReservePosTicks) > (TimeSpan.TicksPerSecond*1);
				}
				return false;
			}
		}
		public LinkedList<WhiteBoardStruct> WhiteBaordList {
			get {
				return myWhiteBoard;
			}
		}
		public void MergeWhiteBoard(WhiteBoard wb) {
			if(wb == null || wb.WhiteBaordList == null)
				return;
			if(myWhiteBoard == null)
				myWhiteBoard = new LinkedList<WhiteBoardStruct>();
			// Appends the other board's entries in order, as the same objects rather than copies.
			foreach(WhiteBoardStruct s in wb.WhiteBaordList) {
				myWhiteBoard.AddLast(s);
			}
		}

		public void ClearWhiteBoard() {
			myDrawStyle = DrawStyleType.NONE;
			if(myWhiteBoard != null) {
				// Removes entries from the end, disposing each path; an error on one entry is
				// swallowed and the loop continues.
				while(myWhiteBoard.Count > 0) {
					try {
						PortPath path = myWhiteBoard.Last.Value.path;
						myWhiteBoard.RemoveLast();
						Utils.SafeDispose<PortPath>(ref path);
					} catch {}
				}
			}
			Utils.SafeClear<WhiteBoardStruct>(ref myWhiteBoard);
			myIsMouseDown = false;
			Utils.SafeDispose<PortPath>(ref myPath4Follow);
		}

		/// <summary>
		/// Removes the newest entry, shape or text; a shape still being drawn is not affected.
		/// </summary>
		public void UndoWhiteBoard() {
			if(myWhiteBoard == null)
				return;
			if(myWhiteBoard.Count == 0)
				return;
			try {
				PortPath path = myWhiteBoard.Last.Value.path;
				myWhiteBoard.RemoveLast();
				Utils.SafeDispose<PortPath>(ref path);
			} catch {}
		}

		public void MouseDown(Point pt, DrawStyleType DrawStyle, byte DotSize, Color color) {
			myIsMouseDown = true;
			myStartPos = pt;
			myEndPos = pt;
			myDrawStyle = DrawStyle;
			myDotSize = DotSize;
			myColor = color;
		}
		public void MouseMove(Point pt) {
			myEndPos = pt;
			// The end point follows the mouse even with no press, so the cursor tracks hover; only
			// pressed moves extend a freehand path.
			if(myIsMouseDown) {
				AddToTrack(pt);
			}
		}
		public void MouseUp(Point pt) {
			myEndPos = pt;
			// A release without a matching press only moves the cursor.
			if(myIsMouseDown) {
				AddToTrack(pt);
				AdoptWhiteBoard();
				myIsMouseDown = false;
			}
		}
		/// <summary>
		/// Text goes straight into the list without touching mouse state, with its font size stored
		/// in DotSize.
		/// </summary>
		public void AddTextLine(string txt, string FontName, byte FontSize, System.Drawing.Color color, Point location) {
			if(myWhiteBoard == null) {
				myWhiteBoard = new LinkedList<WhiteBoardStruct>();
			}
			WhiteBoardStruct wbs = new WhiteBoardStruct();
			wbs.DotSize = FontSize;
			wbs.color = color;
			wbs.txt = txt;
			wbs.FontName = FontName;
			wbs.location = location;
			myWhiteBoard.AddLast(wbs);
		}
		public bool IsChanged {
			get {
				return true;
			}
		}

		public void UpdateBitmap(PortBitmap bmp, bool clear = true) {
			PortGraphics gw = bmp.GetGraphics();
			if(clear)
				gw.Clear(Color.Transparent);
			UpdateBitmap(gw);
			Utils.SafeDispose<PortGraphics>(ref gw);
		}
		public void UpdateBitmapWithBaseImage(PortBitmap bmp) {
			PortGraphics gw = bmp.GetGraphics();
			UpdateBitmap(gw);
			Utils.SafeDispose<PortGraphics>(ref gw);
		}
		private void UpdateBitmap(PortGraphics gw) {
			// draw confirmed.
			if(myWhiteBoard != null) {
				foreach(WhiteBoardStruct wbs in myWhiteBoard) {
					Color color;
					// TRANSPARENCY_KEY or a transparent colour draws transparent with SrcCopy on,
					// which erases what lies under the entry; SrcCopy is switched off again after
					// that entry.
					if(wbs.color == SCREEN_CONST.TRANSPARENCY_KEY || wbs.color == Color.Transparent) {
						color = Color.Transparent;
						gw.SrcCopy = true;
					} else {
						color = wbs.color;
					}
					if(wbs.path != null) {
						gw.DrawPath(wbs.path, color, wbs.DotSize, false);
						if(wbs.fill)
							gw.FillPath(wbs.path, color);
					} else if(wbs.txt != null) {
						gw.DrawText(wbs.txt, wbs.location, wbs.FontName, color, wbs.DotSize);
					}
					if(color == Color.Transparent)
						gw.SrcCopy = false;
				}
			}
			// draw current confirming.
			DrawBoard(gw);
			// draw cursor
			if(myMouseCursor != null && myEndPos.X >= 0 && myEndPos.Y >= 0 && !IsCursorOut && !Config.IsWhiteboardOwner) {
				// The pointer is drawn only at non-negative positions, when it is not idle and the
				// local user is not the whiteboard owner. Drawing it at a new position refreshes the
				// idle timer.
				PortBitmap.BitmapCopyTo(myMouseCursor, gw, myEndPos.X, myEndPos.Y);
				if(myReservePos != myEndPos) {
					myReservePos = myEndPos;
					myReservePosTicks = DateTime.Now.Ticks;
				}
			}
		}

		private void AddToTrack(Point pt) {
			// Only freehand drawing records points: the first call starts a line from the start
			// point, and later calls extend it.
			if(myDrawStyle == DrawStyleType.FOLLOW) {
				if(myPath4Follow == null) {
					myPath4Follow = new PortPath();
					myPath4Follow.AddLine(myStartPos, pt);
				} else {
					myPath4Follow.LineTo(pt);
				}
			}
		}

		/// <summary>
		/// Freehand paths are adopted as they are; lines and arrows use start and end; other shapes
		/// use the bounding box. Start (50,20) and end (10,60) give x=10, y=20, width 40, height
		/// 40. Styles with no shape get their path disposed and add nothing.
		/// </summary>
		private void AdoptWhiteBoard() {
			PortPath path = null;
			bool fill = false;
			// let the current data confirm.
			if(myPath4Follow != null) {
				path = myPath4Follow;
				myPath4Follow = null;
			} else {
				switch(myDrawStyle) {
				case DrawStyleType.LINE:
					path = new PortPath();
					path.AddLine(myStartPos, myEndPos);
					break;
				case DrawStyleType.ARROW:
					path = new PortPath();
					path.AddLineArrow(myStartPos, myEndPos);
					fill = true;
					break;
				default:
					int	x = Math.Min(myStartPos.X, myEndPos.X),
						y = Math.Min(myStartPos.Y, myEndPos.Y),
						width = Math.Abs(myStartPos.X - myEndPos.X),
						height = Math.Abs(myStartPos.Y - myEndPos.Y);
					path = new PortPath();
					switch(myDrawStyle) {
					case DrawStyleType.RECT:
						path.AddRectangle(x, y, width, height);
						break;
					case DrawStyleType.ELLIPSE:
						path.AddEllipse(x, y, width, height);
						break;
					case DrawStyleType.F_RECT:
						path.AddRectangle(x, y, width, height);
						fill = true;
						break;
					case DrawStyleType.F_ELLIPSE:
						path.AddEllipse(x, y, width, height);
						fill = true;
						break;
					default:
						// discard
						Utils.SafeDispose<PortPath>(ref path);
						break;
					}
					break;
				}
			}
			if(path != null) {
				if(myWhiteBoard == null) {
					myWhiteBoard = new LinkedList<WhiteBoardStruct>();
				}
				WhiteBoardStruct wbs = new WhiteBoardStruct();
				wbs.path = path;
				wbs.fill = fill;
				wbs.DotSize = myDotSize;
				wbs.color = myColor;
				wbs.txt = null;
				wbs.FontName = null;
				wbs.location = Point.Empty;
				myWhiteBoard.AddLast(wbs);
			}
			// clear status
			myDrawStyle = DrawStyleType.NONE;
			myDotSize = 0;
			myColor = Color.Black;
			// A start point at int.MinValue marks that no shape is in progress.
			myStartPos.X = myStartPos.Y = int.MinValue;
			ClearObject();
		}
		
		/// <summary>
		/// Previews the in-progress shape with direct drawing calls; filled styles are filled
		/// without an outline, unlike the adopted entry, which is stroked and then filled.
		/// </summary>
		private void DrawBoard(PortGraphics g) {
			Color color;
			if(myColor == SCREEN_CONST.TRANSPARENCY_KEY || myColor == Color.Transparent) {
				g.SrcCopy = true;
				color = Color.Transparent;
			} else {
				color = myColor;
			}
			switch(myDrawStyle) {
			case DrawStyleType.NONE:
				break;
			case DrawStyleType.FOLLOW:
				if(myPath4Follow != null)
					g.DrawPath(myPath4Follow, color, myDotSize, true);
				break;
			case DrawStyleType.LINE:
				g.DrawLine(myStartPos, myEndPos, color, myDotSize);
				break;
			case DrawStyleType.ARROW:
				g.DrawArrow(myStartPos, myEndPos, color, myDotSize);
				break;
			default:
				int	x = Math.Min(myStartPos.X, myEndPos.X),
					y = Math.Min(myStartPos.Y, myEndPos.Y),
					width = Math.Abs(myStartPos.X - myEndPos.X),
					height = Math.Abs(myStartPos.Y - myEndPos.Y);
				switch(myDrawStyle) {
				case DrawStyleType.RECT:
					g.DrawRectangle(x, y, width, height, color, myDotSize);
					break;
				case DrawStyleType.ELLIPSE:
					g.DrawEllipse(x, y, width, height, color, myDotSize);
					break;
				case DrawStyleType.F_RECT:
					g.FillRectangle(x, y, width, height, color);
					break;
				case DrawStyleType.F_ELLIPSE:
					g.FillEllipse(x, y, width, height, color);
					break;
				}
				if(myColor == SCREEN_CONST.TRANSPARENCY_KEY || myColor == Color.Transparent)
					g.SrcCopy = false;
				break;
			}
		}
	}
}
