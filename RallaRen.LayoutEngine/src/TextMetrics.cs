/*
 * Holds font metric overrides: TextMetrics maps string keys to Metrics values of ascent and
 * descent, with optional external leading, em square and measuring size. Each Metrics constructor
 * sets only its own arguments and leaves the other fields at their declared defaults.
 */
using System.Collections.Generic;
using System.Drawing.Text;

namespace RallaRen.LayoutEngine
{
   public class TextMetrics
   {
      public Dictionary<string, Metrics> Overrides { get; private set; }
      public TextMetrics()
      {
         this.Overrides = new Dictionary<string, Metrics>();
      }
      /// <summary>
      /// Stores the given dictionary as Overrides; a null argument leaves Overrides null, unlike
      /// the parameterless constructor.
      /// </summary>
      public TextMetrics(Dictionary<string, Metrics> overrides)
      {
         this.Overrides = overrides;
      }
   }

   public class Metrics
   {
      public Metrics(float ascent, float descent)
      {
         m_Ascent = ascent;
         m_Descent = descent;
      }

      public Metrics(float ascent, float descent, int recommendedSizeToMeasure)
      {
         m_Ascent = ascent;
         m_Descent = descent;
         m_SizeToMeasure = recommendedSizeToMeasure;
      }

      public Metrics(float ascent, float descent, float externalLeading, float emSquare)
      {
         m_Ascent = ascent;
         m_Descent = descent;
         m_ExternalLeading = externalLeading;
         m_EmSquare = emSquare;
      }

      public float Ascent => m_Ascent;

      public float Descent => m_Descent;

      public float ExternalLeading => m_ExternalLeading;
      public float EmSquare => m_EmSquare;
      public int SizeToMeasure => m_SizeToMeasure;

      private float m_Ascent;
      private float m_Descent;
      private float m_ExternalLeading;
      /// <summary>
      /// Kept unless the four-argument constructor supplies an em square; the other constructors
      /// also leave ExternalLeading at zero.
      /// </summary>
      private float m_EmSquare = 2048;
      /// <summary>
      /// Only the three-argument constructor replaces this default.
      /// </summary>
      private int m_SizeToMeasure = LayoutInfo.DefaultSizeToMeasure;
   }
}
