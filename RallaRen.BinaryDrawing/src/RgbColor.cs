using System;

namespace RallaRen {
	/// <summary>
	/// Class that represents an rgb color
	/// </summary>
	internal class RgbColor {
		private byte redByte;
		private byte greenByte;
		private byte blueByte;
		private byte alphaByte;

		/// <summary>
		/// Initializes a new instance of the <see cref="RgbColor"/> class.
		/// </summary>
		/// <param name="colorValue">The color value.</param>
		/// <param name="redByteFirst">False, if the porgram has to switch the red and the blue byte</param>
		public RgbColor(uint colorValue, bool redByteFirst) {
			// BitConverter follows the machine's byte order, so on little-endian hosts bytes[0] is
			// the low byte of colorValue.
			byte[] bytes = BitConverter.GetBytes(colorValue);

			// When redByteFirst is false, the low byte is blue and the third byte is red. The high
			// byte is always kept as alpha.
			if (redByteFirst) {
				this.redByte = bytes[0];
				this.greenByte = bytes[1];
				this.blueByte = bytes[2];
				this.alphaByte = bytes[3];
			}
			else {
				this.redByte = bytes[2];
				this.greenByte = bytes[1];
				this.blueByte = bytes[0];
				this.alphaByte = bytes[3];
			}
		}

		/// <summary>
		/// Return a six digit Hexadecimal rgb string. (Without Alpha)
		/// </summary>
		public string GetRgbSixDigit {
			get {
				// Each byte is padded to two hex digits, so for example 0x0A gives "0a".
				return string.Empty
				       + (this.redByte.ToString("x").Length == 1 ? "0" + this.redByte.ToString("x") : this.redByte.ToString("x"))
				       + (this.greenByte.ToString("x").Length == 1 ? "0" + this.greenByte.ToString("x") : this.greenByte.ToString("x"))
				       + (this.blueByte.ToString("x").Length == 1 ? "0" + this.blueByte.ToString("x") : this.blueByte.ToString("x"));
			}
		}

		/// <summary>
		/// Return an eight digit Hexadecimal argb string. (With Alpha)
		/// </summary>
		public string GetRgbEightDigit {
			get {
				return string.Empty
					+ (this.alphaByte.ToString("x").Length == 1 ? "0" + this.alphaByte.ToString("x") : this.alphaByte.ToString("x"))
					+ (this.redByte.ToString("x").Length == 1 ? "0" + this.redByte.ToString("x") : this.redByte.ToString("x"))
					+ (this.greenByte.ToString("x").Length == 1 ? "0" + this.greenByte.ToString("x") : this.greenByte.ToString("x"))
					+ (this.blueByte.ToString("x").Length == 1 ? "0" + this.blueByte.ToString("x") : this.blueByte.ToString("x"));
			}
		}
	}
}
