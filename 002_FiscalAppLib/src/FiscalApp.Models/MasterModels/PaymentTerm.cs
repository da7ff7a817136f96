/*
 * Describes a payment term by name, description and day counts, with the single-character EOM and
 * EOM_PLUS_EOM flags.
 */
namespace FiscalApp.Models.MasterModels
{
    public class PaymentTerm
    {
        public int DAYS { get; set; }
        public string DESCR { get; set; }
        public char EOM { get; set; }
        public int EOM_PLUS_DAYS { get; set; }
        public char EOM_PLUS_EOM { get; set; }
        public int ID { get; set; }
        public string NAME { get; set; }
    }
}
