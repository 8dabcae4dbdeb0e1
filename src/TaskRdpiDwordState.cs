/*
 * Decodes a task dword into the packet's task id, task pod selector and task resource, and returns
 * the next position. It is the task-level counterpart of the new-job state.
 */
using Intel.DAL.Common.BinaryUtilities;
using static Intel.DAL.Services.Rdpi.Private.Common.Impl.RDPIPrivateDefs.Packetizers;

namespace Intel.DAL.Services.Rdpi.Private.Packetizers.Impl
{
    class TaskRdpiDwordState : RdpiDwordState
    {
        public TaskRdpiDwordState(ref uint[] buffer, ref RdpiPacket rdpiPacket) : base(ref buffer, ref rdpiPacket)
        {
        }
        public override uint Parse(uint position)
        {
            uint raw = _buffer[position];
            // This overwrites any task id set earlier by a job dword, using the task layout and
            // not the job task id field.
            _rdpiPacket.TaskId = (ushort)_taskIDField.Get(raw);
            _rdpiPacket.TaskPodSelector = (ushort)_taskPodIDField.Get(raw);
            _rdpiPacket.TaskRsrc = (ushort)_taskRsrcField.Get(raw);

            return ++position;
        }
        private void _CheckTaskRsrc(uint value) 
        {
        }
        private static readonly BitField32 _taskIDField = InputFields.TASKID;
        private static readonly BitField32 _taskPodIDField = InputFields.TASK_POD_SELECTOR;
        private static readonly BitField32 _taskRsrcField = InputFields.TASK_RSRC;
    }
}
