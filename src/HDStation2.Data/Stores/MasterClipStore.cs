/*
 * Programme store behind both programme interfaces; its default query loads each programme's
 * channel and group.
 */
using System;
using System.Linq;
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;

namespace HDStation2.Data
{
    public class MasterClipStore : StoreBase<MasterClip, int>, IMasterClipStore, IProgramContainerStore
    {
        public MasterClipStore(Station2DbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public override IQueryable<MasterClip> Query()
        {
            // Sector stays null for a programme without a channel, since ChannelId is nullable.
            return base.Query().Include(m => m.Sector).Include(m => m.ClipType);
        }
    }
}
