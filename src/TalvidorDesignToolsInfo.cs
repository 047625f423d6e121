/*
 * Holds plain data shapes for lists of thicknesses and fillets; a thickness refers to a material
 * and a fillet by integer id, and a fillet carries a radius.
 */
using System.Collections.Generic;

namespace AlvoZo
{
    internal class TalvidorDesignToolsInfoData
    {
        public List<TalvidorDesignToolsInfoThickness> thicknesses { get; set; }
        public List<TalvidorDesignToolsInfoFillet> fillets { get; set; }
    }

    internal class TalvidorDesignToolsInfoThickness
    {
        public int id { get; set; }
        public double value { get; set; }
        public int material_id { get; set; }
        public int fillet_id { get; set; }
    }

    internal class TalvidorDesignToolsInfoFillet
    {
        public int id { get; set; }
        public double radius { get; set; }
    }
}
