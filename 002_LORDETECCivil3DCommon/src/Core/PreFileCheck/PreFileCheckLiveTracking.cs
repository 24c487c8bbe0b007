using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Трекинг правок чертежа после проверки: состояния handle'ов, флаги изменения чертежа
    /// и вердикты перепроверки по дефектам.
    /// </summary>
    public sealed class PreFileCheckLiveTracking
    {
        /// <summary>
        /// Replaced whenever a snapshot is rebuilt; it starts out empty so readers never get null.
        /// </summary>
        public PreFileCheckLiveSnapshot Snapshot { get; set; } = new PreFileCheckLiveSnapshot();

        /// <summary>Состояние handle'ов, которых касались события после проверки.</summary>
        public Dictionary<string, PreFileCheckHandleState> HandleStates { get; } = new Dictionary<string, PreFileCheckHandleState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Чертёж менялся после проверки.</summary>
        public bool DrawingChangedSinceCheck { get; set; }

        /// <summary>Все дефекты отправлены на общую перепроверку.</summary>
        public bool CollapsedToRecheck { get; set; }

        /// <summary>Вердикт перепроверки по ключу дефекта (Defect.Key):
        /// нарушения больше нет (<see cref="PreFileCheckRecheckVerdict.Gone"/>) или оно сохраняется.</summary>
        public Dictionary<string, PreFileCheckRecheckVerdict> Verdicts { get; } = new Dictionary<string, PreFileCheckRecheckVerdict>(StringComparer.Ordinal);
    }
}
