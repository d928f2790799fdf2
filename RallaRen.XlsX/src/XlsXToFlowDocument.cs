using RallaRen.DocumentConversion;
using System.Collections.Generic;
using System.IO;

namespace RallaRen
{
  public class XlsXToFlowDocument
  {
    public static void ConvertToFlowDocument(Stream inStm, Stream outStm, List<SpreadSheetInfo> spreadSheetInfoList)
    {
      lock (GlobalConstants.OpenXmlLock)
      {
        XlsXConverterImpl.Convert(inStm, outStm, spreadSheetInfoList);
      }
    }
  }
}
