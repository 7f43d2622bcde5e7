/*
 * Names one template a registering service offers, with its implementing type and options.
 */
using System;
using System.Collections.Generic;

namespace JALRINIX.Station.Jobs.Models
{
    public class TemplateModel
    {
        public Guid TemplateId { get; set; }

        public string TypeFullName { get; set; }

        public IDictionary<string, object> Options { get; set; }
    }
}
