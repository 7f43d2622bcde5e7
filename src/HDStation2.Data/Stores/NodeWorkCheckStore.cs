/*
 * Approval check store whose default query loads each check's workflow step and checker.
 */
using System;
using System.Linq;
using JALRINIX.Data;
using Microsoft.EntityFrameworkCore;

namespace HDStation2.Data
{
    public class NodeWorkCheckStore : StoreBase<NodeWorkCheck, long>, INodeWorkCheckStore
    {
        public NodeWorkCheckStore(Station2DbContext dbContext, IServiceProvider serviceProvider) : base(dbContext, serviceProvider)
        {
        }

        public override IQueryable<NodeWorkCheck> Query()
        {
            // Checker stays null for a check with no CheckerId.
            return base.Query().Include(n => n.NodeWork).Include(n => n.Checker);
        }
    }
}
