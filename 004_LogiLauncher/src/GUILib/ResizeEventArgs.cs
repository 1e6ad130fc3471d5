/*
 * Immutable event data that carries a width and a height in whole units, set once through the
 * constructor and exposed read-only.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using Common;

namespace GUILib
{
	public class ResizeEventArgs : EventArgs
	{
		private int width;
		private int height;

		public ResizeEventArgs(int Width, int Height)
		{
			width = Width;
			height = Height;
		}

		public int Width
		{
			get { return width; }
		}
		public int Height
		{
			get { return height; }
		}
	}
}
