/*
 * Options bound from the "Options" section; the dictionary starts empty, never null.
 */
using System.Collections.Generic;

namespace JALRINIX.Station.Jobs
{
  public class JobsOptions
  {
    public Dictionary<string,object> ServiceJobTemplateDefaultOptions { get; set; } = new Dictionary<string, object>();
  }
}
