/*
 * Holds a print job's data as a Base64 string, along with its job and printer ids.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosAgentJobData
    {
        public string DataBase64 { get; set; }
        public long JobId { get; set; }
        public int PrinterId { get; set; }
    }
}
