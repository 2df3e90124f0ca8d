/*
 * Visitor with one overload for each concrete trigger; each trigger's Accept calls the overload
 * for its own type.
 */
using System;

namespace IBardCoreStructure.TaskScheduler
{
    public interface ITriggerVisitor
    {
        void Visit(DailyTrigger trigger);
        void Visit(WeeklyTrigger trigger);
        void Visit(OnIdleTrigger trigger);
        void Visit(MonthlyTrigger trigger);
    }
}
