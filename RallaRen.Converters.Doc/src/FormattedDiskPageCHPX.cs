using System;
using System.Collections.Generic;

namespace RallaRen
{
	internal class FormattedDiskPageCHPX : FormattedDiskPage
	{
		public byte[] m_rgb;
		public CharacterPropertyExceptions[] m_grpchpx;

		public FormattedDiskPageCHPX(InternalFileStream wordStream, int offset) : base()
		{
			m_type = FKPType.Character;
			m_wordStream = wordStream;

			// Reads the fkpchpx from the WordDocument stream
			byte[] fkpchpxBytes = new byte[512];
			wordStream.Read(fkpchpxBytes, 0, 512, offset);

			//Retrieves the crun element
			m_crun = fkpchpxBytes[512 - 1];
			//rgfc (4 bytes per entry, crun + 1 entries) and rgb (crun bytes) have to fit before the crun byte
			const int maxCrun = (512 - 1 - 4) / 5;
			if (m_crun > maxCrun)
				m_crun = maxCrun;

			//Retrieves the rgfc elements
			m_rgfc = new int[m_crun + 1];
			//Length of the array is dependent on the cun value
			int index = 0;
			for (int i = 0; i < m_rgfc.Length; i++)
			{
				m_rgfc[i] = System.BitConverter.ToInt32(fkpchpxBytes, index);
				//Index value modified so that the total 
				//space occupied by rgfc equals 4*(crun+1)
				index += 4;
			}

			//Gets the rgb byte elements, the number of elements is dependent on crun
			m_rgb = new byte[m_crun];
			m_grpchpx = new CharacterPropertyExceptions[m_crun];
			index = (4 * (m_crun + 1));
			for (int i = 0; i < m_rgb.Length; i++)
			{
				byte b = fkpchpxBytes[index];
				m_rgb[i] = b;
				++index;
				if (b != 0)
				{
					int chpxLength = Math.Min((int)fkpchpxBytes[b * 2], fkpchpxBytes.Length - (b * 2 + 1));
					byte[] chpx = new byte[chpxLength];
					System.Array.Copy(fkpchpxBytes, b * 2 + 1, chpx, 0, chpx.Length);
					m_grpchpx[i] = new CharacterPropertyExceptions(chpx);
				}
				else
				{
					m_grpchpx[i] = new CharacterPropertyExceptions();
				}
			}
		}

		/// <summary>
		/// Gets the list of FormatedDiskPageCHPX
		/// </summary>
		/// <param name="fib"></param>
		/// <param name="wordStream"></param>
		/// <param name="tableStream"></param>
		/// <returns></returns>
		public static List<FormattedDiskPageCHPX> GetAllCHPXFKPs(FileInformationBlock fib, InternalFileStream wordStream, InternalFileStream tableStream)
		{
			List<FormattedDiskPageCHPX> formattedDiskPages = new List<FormattedDiskPageCHPX>(100);
			// read the plcfbte
			byte[] plcfbte = new byte[fib.lcbPlcfBteChpx];
			tableStream.Read(plcfbte, 0, plcfbte.Length, (int)fib.fcPlcfBteChpx);

			for (int i = ((((int)fib.lcbPlcfBteChpx - 4) / 8) + 1) * 4; i < plcfbte.Length; i += 4)
			{
				int offset = BitConverter.ToInt32(plcfbte, i) * 512;
				formattedDiskPages.Add(new FormattedDiskPageCHPX(wordStream, offset));
			}
			return formattedDiskPages;
		}
	}
}
