/*
 * Extends an operation result with a service name and its service models.
 */
using System.Collections.Generic;

namespace JALRINIX.Station.Jobs.Models
{
    public class ServiceModelResult : JALRINIX.OperationResult
    {
        public string ServiceName { get; set; }

        public IEnumerable<ServiceModel> ServiceModels { get; set; }
    }
}
