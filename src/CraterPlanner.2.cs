using System.Collections.Generic;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Plant das Kraterraster Feld für Feld. Jeder Aufruf von <see cref="Advance"/> rechnet
    /// höchstens die angegebene Zahl Felder, sodass sich die Arbeit über mehrere Frames verteilt.
    /// </summary>
    public sealed class CraterPlanner
    {
        /// <summary>
        /// Cells are planned one at a time across calls; m_next counts the finished ones.
        /// </summary>
        private readonly CraterShape m_shape;
        private readonly CraterPaintMode m_mode;
        private readonly ICraterWorld m_world;
        private readonly IList<CraterKeep> m_keeps;
        private readonly int m_keepCount;
        private readonly double m_waterLevel;
        private readonly double m_limit;
        private readonly bool m_painting;

        private int m_next;

        /// <summary>Der Plan &#8212; ein leerer Wurf bekommt keinen und ist <see cref="Done"/>.</summary>
        public CraterPlanner(in CraterShape shape, CraterPaintMode mode, ICraterWorld world,
            IList<CraterKeep> keeps, double waterLevel)
        {
            m_shape = shape;
            m_mode = mode;
            m_world = world;
            m_keeps = keeps;
            // A null keeps list counts as zero keeps.
            m_keepCount = keeps != null ? keeps.Count : 0;
            m_waterLevel = waterLevel;
            // Only the Dirt and DirtAndBurnt modes paint.
            m_painting = mode == CraterPaintMode.Dirt || mode == CraterPaintMode.DirtAndBurnt;

            // An empty shape, a missing world or a grid that cannot be created leaves Plan null.
            // Done is then true, and Advance returns true without planning anything.
            if (shape.IsEmpty || world == null)
            {
                return;
            }

            double reach = CraterProfile.Reach(shape, mode);
            CraterGrid grid = CraterGrid.Create(shape.CenterX, shape.CenterZ, reach);
            if (grid == null)
            {
                return;
            }

            // Holds the reach squared; for example, a reach of 6 gives 36. Without a plan it stays
            // 0.
            m_limit = reach * reach;
            Plan = new CraterPlan { Grid = grid };
        }

        /// <summary>Der Plan; <c>null</c> bei einem Wurf ohne Rasterarbeit.</summary>
        public CraterPlan Plan { get; }

        /// <summary>Wie viele Felder das Raster hat.</summary>
        public int Cells
        {
            get { return Plan == null ? 0 : Plan.Grid.Delta.Length; }
        }

        /// <summary>Wie viele Felder fertig sind.</summary>
        public int Planned
        {
            get { return m_next; }
        }

        /// <summary>Ob jedes Feld ausgegeben ist.</summary>
        public bool Done
        {
            get { return Plan == null || m_next >= Plan.Grid.Delta.Length; }
        }

        /// <summary>
        /// Plant höchstens <c>cells</c> weitere Felder. Werte ab dem Rasterrest nehmen alle übrigen
        /// Felder, Werte unter <c>1</c> planen nichts.
        /// </summary>
        /// <returns><c>true</c>, wenn das Raster zu Ende ist.</returns>
        public bool Advance(int cells)
        {
            if (Plan == null)
            {
                return true;
            }

            int total = Plan.Grid.Delta.Length;
            // This compares against the remaining count instead of adding, which avoids int
            // overflow on large requests. With 100 cells and 90 done, 25 gives a stop of 100, 5
            // gives 95, and 0 or less gives 90.
            int stop = cells >= total - m_next ? total : cells > 0 ? m_next + cells : m_next;

            while (m_next < stop)
            {
                // Cells are planned strictly in index order. m_next moves only after PlanCell
                // returns, so a cell that throws is tried again on the next call.
                CraterProfile.PlanCell(m_shape, m_mode, m_painting, m_world, m_keeps, m_keepCount,
                    m_waterLevel, m_limit, Plan, m_next);
                m_next++;
            }

            return m_next >= total;
        }
    }
}
