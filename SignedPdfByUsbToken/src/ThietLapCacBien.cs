/*
 * Holds two strings and a flag in static fields behind instance getters and setters, so a value
 * set through one ThietLapCacBien instance is seen by every other instance, including the one
 * signintoPdf creates.
 */
namespace SignedPdfByUsbToken
{
    public class ThietLapCacBien
    {
        
        public static string strfilekhac = "";
        public static string strfiletxt = "";
        /// <summary>
        /// When true, signintoPdf shows strfiletxt; otherwise it shows strfilekhac.
        /// </summary>
        public static bool flag = false;

        public string get_strfilekhac()
        {
            return strfilekhac;
        }
        public void set_strfilekhac(string strfilekhac)
        {
            ThietLapCacBien.strfilekhac = strfilekhac;
        }
        public string get_strfiletxt()
        {
            return strfiletxt;
        }
        public void set_strfiletxt(string strfiletxt)
        {
            ThietLapCacBien.strfiletxt = strfiletxt;
        }

        public bool get_bienflag()
        {
            return flag;
        }
        public void set_bienflag(bool flag)
        {
            ThietLapCacBien.flag = flag;
        }
    }
}
