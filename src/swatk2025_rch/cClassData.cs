/*
 * Holds one record of an integer RCH, a year, a JulDate, date text and a FLOW_OUTcms value, all
 * set by the constructor but still writable afterwards.
 */
namespace swatk2025_rch
{
    class cClassData
    {
        public int RCH { get; set; }
        public int myYear { get; set; }
        public int JulDate { get; set; }
        public string DateString { get; set; }
        public double FLOW_OUTcms { get; set; }

        public cClassData(int rCH, int myYear, int julDate, string myDate, double fLOW_OUTcms)
        {
            RCH = rCH;
            // The parameter has the same name as the property, so without this the parameter would
            // be assigned to itself.
            this.myYear = myYear;
            this.JulDate = julDate;
            this.DateString = myDate;
            FLOW_OUTcms = fLOW_OUTcms;
        }
    }
}
