/*
 * Wraps a row array in a data property for table responses.
 */
namespace JALRINIX.BackgroundService.Mvc.Models
{
    public class BootstrapTablesData
    {
        public object[] data { get; set; }
    }
}
