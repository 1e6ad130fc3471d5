using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using System.Text.RegularExpressions;

namespace GUILib
{
	public static class SegmentPatternFill
	{
		public static bool ValidatePattern(string hexPattern)
		{
			// Accepts only hex digits and spaces; an empty string fails because at least one
			// character is required.
			var regexp = new Regex("^[0-9A-Fa-f ]+$");
			Match m = regexp.Match(hexPattern);
			if (!m.Success) {
				return false;
			}			
			return true;
		}



		public static bool FillSegmentWithPattern(Segment segment, string hexPattern, bool fillAll, uint sectorSize)
		{
			// The segment is cleared first, so it stays zeroed when the method returns false.
			segment.FillZero();

			hexPattern = hexPattern.Replace(" ", "");
			// The check runs after spaces are removed: "AB C" becomes "ABC", which doubles to
			// "ABCABC".
			if (hexPattern.Length % 2 == 1)
			{
				hexPattern += hexPattern; // если пришла какая-то чушь с нечетным числом символов - дублируем весь паттерн
			}

			// A pattern made only of spaces is empty at this point and is rejected.
			if (!ValidatePattern(hexPattern))
			{
				return false;
			}

			List<byte> patternBytes = Helper.ConvertHexStringToByteArray(hexPattern);
			

			// размер паттерна может быть как больше, так и меньше размера сегмента
			long totalLen = segment.Size; // сколько байт надо записать
			// Without fillAll, one copy of the pattern is written and the rest of the segment
			// stays zero.
			if (!fillAll) totalLen = Math.Min(totalLen, patternBytes.Count); // но не больше длины паттерна



			int seqPos = 0;
			for (int i = 0; i < totalLen; i++)
			{
				// The pattern restarts at every sector boundary. With a 3-byte pattern and
				// 512-byte sectors, byte 512 gets pattern[0] again even though 512 % 3 == 2.
				// sectorSize must be nonzero, or the modulo throws DivideByZeroException.
				seqPos++;
				if (i % sectorSize == 0) seqPos = 0;
                System.Runtime.InteropServices.Marshal.WriteByte(segment.Data, i, patternBytes[seqPos % patternBytes.Count]); // один байт
			}

			return true; ;
		}
	}		
}
