/*
 * Programme group store over the Station2 context; the base store behaviour is used unchanged.
 */
using System;
using JALRINIX.Data;

namespace HDStation2.Data
{
    public class ClipTypeStore : StoreBase<ClipType, int>, IClipTypeStore
    {
        public ClipTypeStore(Station2DbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }
    }
}
