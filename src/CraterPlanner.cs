/*
 * Plans a crater over a CraterGrid in batches. The constructor builds the grid and an empty
 * CraterPlan, and each Advance call runs CraterProfile.PlanCell on the next cells in index order
 * until every cell has been handled.
 */
using System.Collections.Generic;

namespace WeaponsOfMassDestruction
{
    public sealed class CraterPlanner
    {
        private readonly CraterShape m_shape;
        private readonly CraterPaintMode m_mode;
        private readonly ICraterWorld m_world;
        private readonly IList<CraterKeep> m_keeps;
        /// <summary>
        /// Cached so that a null keeps list is read as zero keeps.
        /// </summary>
        private readonly int m_keepCount;
        private readonly double m_waterLevel;
        private readonly double m_underWater;
        private readonly double m_limit;
        private readonly bool m_painting;
        private int m_next;

        public CraterPlanner(in CraterShape shape, CraterPaintMode mode, ICraterWorld world, IList<CraterKeep> keeps, double waterLevel, double underWater)
        {
            m_shape = shape;
            m_mode = mode;
            m_world = world;
            m_keeps = keeps;
            m_keepCount = keeps != null ? keeps.Count : 0;
            m_waterLevel = waterLevel;
            m_underWater = underWater;
            // Painting is on only for the Dirt and DirtAndBurnt modes.
            m_painting = mode == CraterPaintMode.Dirt || mode == CraterPaintMode.DirtAndBurnt;
            // With an empty shape, no world, or a grid that Create rejects, Plan stays null. Cells
            // is then 0, and Done and Advance report completion at once.
            if (shape.IsEmpty || world == null)
            {
                return;
            }

            double reach = CraterProfile.Reach(in shape, mode);
            CraterGrid grid = CraterGrid.Create(shape.CenterX, shape.CenterZ, reach);
            if (grid == null)
            {
                return;
            }

            // Squared reach, passed to every PlanCell call. It stays 0 when no plan is built.
            m_limit = reach * reach;
            Plan = new CraterPlan { Grid = grid };
        }

        public CraterPlan Plan { get; }

        public int Cells
        {
            get
            {
                if (Plan == null)
                {
                    return 0;
                }
                return Plan.Grid.Delta.Length;
            }
        }

        public int Planned
        {
            get { return m_next; }
        }

        public bool Done
        {
            get { return Plan == null || m_next >= Plan.Grid.Delta.Length; }
        }

        public bool Advance(int cells)
        {
            if (Plan == null)
            {
                return true;
            }

            int total = Plan.Grid.Delta.Length;
            // Avoids computing m_next + cells when that could overflow. A request that covers the
            // rest ends at total, and a zero or negative request makes no progress. For example,
            // with 100 cells, 90 planned and Advance(50), end is 100.
            int end = cells >= total - m_next ? total : cells > 0 ? m_next + cells : m_next;
            while (m_next < end)
            {
                CraterProfile.PlanCell(in m_shape, m_mode, m_painting, m_world, m_keeps, m_keepCount, m_waterLevel, m_underWater, m_limit, Plan, m_next);
                m_next++;
            }
            return m_next >= total;
        }
    }
}
