namespace RallaRen
{
    /// <summary>
    /// Constant stroking (CA) and nonstroking (ca) alpha taken from an ExtGState dictionary; both
    /// default to 1, fully opaque.
    /// </summary>
    class GraphicStateParameters
    {
        /// <summary>
        /// (Optional; PDF 1.4) The constant opacity value to be used in filling operations 
        /// (that is, nonstroking operations) on transparency groups (see “Group Attributes” on page 533). 
        /// The specified constant opacity value shall apply to all objects painted with a given instance of 
        /// this graphics state parameter dictionary, except those to which an AIS flag of true and a 
        /// smask key of None has been specified in an ExtGState resource of a transparency group
        /// </summary>
        public double ca
        {
            get { return m_ca; }
            set { m_ca = value; }
        }

        /// <summary>
        ///  (Optional; PDF 1.4) Same as ca except specifies the constant shape value for stroking operations (that is, 
        ///  for operations on stroked paths) on transparency groups (see “Group Attributes” on page 533). The opacity 
        ///  value specified shall apply to all objects painted with a given instance of this graphics state parameter dictionary, 
        ///  except those to which an AIS flag of true and a smask key of None has been specified in an ExtGState resource of 
        ///  a transparency group. (See “Specifying Constant Shape and Opacity Values” on page 540.)
        /// </summary>
        public double CA
        {
            get { return m_CA; }
            set { m_CA = value; }
        }

        private double m_CA = 1;
        private double m_ca = 1;

        public GraphicStateParameters() { }

        /// <summary>
        /// Copy constructor used by GraphicState.Clone, so the clone's alpha can change without
        /// touching the source.
        /// </summary>
        public GraphicStateParameters(GraphicStateParameters parameters)
        {
            this.ca = parameters.ca;
            this.CA = parameters.CA;
        }

        /// <summary>
        /// Constructs a <see cref="GraphicStateParameters"/> object from the graphics state dictionary passed as parameter.
        /// </summary>
        /// <param name="gsDictionary">The source graphics state dictionary</param>
        public GraphicStateParameters(DictionaryObject gsDictionary)
        {
            if (gsDictionary != null)
            {
                // Keys missing or not numeric keep the default of 1. The names are case-sensitive:
                // CA is stroke, ca is fill.
                NumericObject ca = gsDictionary.GetValue("CA") as NumericObject;
                if (ca != null)
                {
                    CA = ca.Val;
                }

                NumericObject ca2 = gsDictionary.GetValue("ca") as NumericObject;
                if (ca2 != null)
                {
                    this.ca = ca2.Val;
                }
            }
        }
    }
}
