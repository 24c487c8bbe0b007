/*
 * Builds one instance of each of fourteen commands and groups them into five named lists. The
 * lists are assigned only here, since their setters are private. A list can hold the same instance
 * as another list: lotBlockGradingCommand appears in both CoreToolsCommands and
 * GradingToolsCommands, so state kept on that object is shared between the two groups.
 */
using LORDETEC.Civil3D.Common.Commands.Standalone.PreFileCheck;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    public class LordetecCommands
    {
        /// <summary>
        /// Holds only the PreFileCheckCommand instance.
        /// </summary>
        public List<BaseCommand> PreFileCheckCommands { get; private set; }

        /// <summary>
        /// Three entries: the 2D and 3D feature-line grading commands and the lot block grading
        /// command.
        /// </summary>
        public List<BaseCommand> CoreToolsCommands { get; private set; }

        public List<BaseCommand> GradingSettingsCommands { get; private set; }

        /// <summary>
        /// Holds the same LotBlockGradingCommand object that CoreToolsCommands holds, not a second
        /// copy.
        /// </summary>
        public List<BaseCommand> GradingToolsCommands { get; private set; }

        public List<BaseCommand> AccountCommands { get; private set; }

        /// <summary>
        /// Each command is constructed once here and reused across lists, so a group's order comes
        /// from the list initializers rather than from this construction order.
        /// </summary>
        public LordetecCommands()
        {
            var introCommand = new IntroCommand();
            var logInCommand = new LoginCommand();
            var bugReportCommand = new BugReportCommand();
            var testReportCommand = new TestReportCommand();
            var uploadLogFilesCommand = new TestingFilesCommand();
            var lotBlockGradingCommand = new LotBlockGradingCommand();
            var globalSettingsCommand = new GlobalSettingsCommand();
            var gradingFeatureLines2DWorkCommand = new GradingFeatureLines2DWorkCommand();
            var gradingFeatureLines3DWorkCommand = new GradingFeatureLines3DWorkCommand();
            var preFileCheckCommand = new PreFileCheckCommand();
            var checkUpdatesCommand = new CheckUpdatesCommand();
            var gradingSettingsCommand = new GradingSettingsCommand();
            var lotPresetsCommand = new LotPresetsCommand();
            var zonePresetsCommand = new ZonePresetsCommand();

            PreFileCheckCommands = new List<BaseCommand>() { preFileCheckCommand  };
            CoreToolsCommands = new List<BaseCommand>() { gradingFeatureLines2DWorkCommand, gradingFeatureLines3DWorkCommand, lotBlockGradingCommand };
            GradingToolsCommands = new List<BaseCommand>() { lotBlockGradingCommand };
            // Order here is grading settings, geometry settings, zone presets, then lot presets.
            GradingSettingsCommands = new List<BaseCommand>() { gradingSettingsCommand, globalSettingsCommand, zonePresetsCommand, lotPresetsCommand  };
            // Six entries, with login first and check updates last.
            AccountCommands = new List<BaseCommand>() { logInCommand, bugReportCommand, testReportCommand,  uploadLogFilesCommand, introCommand, checkUpdatesCommand};
        }
    }
}
