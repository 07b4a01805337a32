/*
 * A plain data holder: three settable strings, each null until assigned, with no validation.
 */
namespace Quavodor.Common.Tab
{
    public class Proposition
    {
        public string number { get; set; }
        public string name { get; set; }
        public string result { get; set; }
    }
}
