/*
 * Registers the pre file check wizard step as two AutoCAD commands that share one Execute path.
 * The interactive command opens the wizard's selected-layers web page in a progress palette. The
 * run-work command builds PreFileCheckWork from the current settings, applies any pending wizard
 * 2D payload and starts it as an async task. Execute records the entry point and the form title
 * before calling ExecuteCommand, because Run branches on the recorded entry. Settings hold one
 * entry per layer vocabulary item plus a persistent file id and an unclassified path.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Commands;
using Commands.Production;
using Core;
using LORDETEC.Civil3D.Common.Core.PreFileCheck;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Services;

using System;
using System.Collections.Generic;

using CommandContracts = LORDETEC.Civil3D.Contracts;

namespace LORDETEC.Civil3D.Common.Commands.Standalone.PreFileCheck
{
    public class PreFileCheckCommand : BaseCommand
    {
        public const string FeatureFlagKey = "civil3d-pre-file-check-beta";
        /// <summary>
        /// The trailing space is part of the value, which is also the form parameter; CommandMethod
        /// registers the name without it. It must stay in step with every place that matches on it.
        /// </summary>
        public const string Parameter = "LORDETEC_PRE_FILE_CHECK ";
        public const string RunWorkCommandName = "LORDETEC_RUN_PRE_FILE_CHECK";
        public const string RunWorkParameter = "LORDETEC_RUN_PRE_FILE_CHECK ";
        public const string Title = "Pre File Check";
        public const string Content = "Validate drawing geometry before 2D/3D line work.";
        public const string ExpandedContent = "Collect all processable layers, split everything against everything, and build a whole-file validity graph.";
        public const string SmallIcon = "Icons/lot-doctor-small.ico";
        public const string LargeIcon = "Icons/lot-doctor-large.ico";

        /// <summary>
        /// Overwritten on every Execute call, so Run always sees the entry point of the command
        /// that started it.
        /// </summary>
        private WizardCommandEntry _entry;

        public override string CommandTitle { get { return Title; } }
        public override string CommandContent { get { return Content; } }
        public override string CommandExpandedContent { get { return ExpandedContent; } }
        public override string CommandLargeIcon { get { return LargeIcon; } }
        public override string CommandSmallIcon { get { return SmallIcon; } }
        public override string CommandParameter { get { return Parameter; } }
        public override bool IsWizardStep { get { return true; } }

        [CommandMethod("LORDETEC_PRE_FILE_CHECK")]
        public void ExecutePreFileCheckCommand()
        {
            Execute(WizardCommandEntry.Interactive);
        }

        /// <summary>
        /// NoHistory keeps this command out of the command history and from being repeated with
        /// Enter; NoUndoMarker adds no undo marker for it.
        /// </summary>
        [CommandMethod(RunWorkCommandName, CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public void ExecuteRunWork()
        {
            Execute(WizardCommandEntry.RunWork);
        }

        private void Execute(WizardCommandEntry entry)
        {
            GradingStateManager.FormTitle = Title;
            // Must be set before ExecuteCommand, since Run reads it to choose between running the
            // work and showing the wizard.
            _entry = entry;
            ExecuteCommand();
        }

        protected override List<SettingModel> InitializeSettings()
        {
            // The unclassified setting defaults to the current user's Desktop folder.
            _unclassifiedJsonPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            List<SettingModel> settings = new List<SettingModel>();
            foreach (var item in PreFileCheckLayerVocabulary.All)
            {
                // Each vocabulary item's first value is the key, and its second value is passed
                // twice, as in the two settings below where the second and third arguments also
                // match.
                settings.Add(new SettingModel(item.Item1, item.Item2, item.Item2));
            }

            settings.Add(new SettingModel("persistentFileId", string.Empty, string.Empty));
            settings.Add(new SettingModel("unclassified", _unclassifiedJsonPath, _unclassifiedJsonPath));
            return settings;
        }

        protected override void Run(Document doc)
        {
            // Uses the trailing-space form of the name so the form parameter matches what the rest
            // of the command code compares against.
            GradingStateManager.SetFormParameter(doc, Parameter);

            if (_entry == WizardCommandEntry.RunWork)
            {
                PreFileCheckWork work = new PreFileCheckWork(doc, _settings);
                LayerConfiguration wizardPayload = WizardStateService.GetPendingWizard2DPayload(doc);
                // Without a pending payload the work runs on the settings alone.
                if (wizardPayload != null)
                {
                    work.ApplyWizardPayload(wizardPayload);
                }

                CommandContracts.AsyncTask task = new CommandContracts.AsyncTask(() => work.Run());
                task.OnStartOperationWithUIAsync();
                // Sends a progress message named after this command type with a null payload right
                // after the task is started; if no server exists, nothing is sent.
                WebSocketServerManager.Server?.SendProgress(GetType().Name, null);
            }
            else
            {
                CommandContracts.AsyncTask task = new CommandContracts.AsyncTask(() =>
                {
                    WizardViewModel vm = new WizardViewModel();
                    string webPage = "wizard/pre-file-check/selected-layers";
                    Web2ViewControl initialView = new Web2ViewControl(vm, webPage);

                    string fileName = WindowFocusHelper.GetC3DFileName();
                    // A non-empty title stored for the current file wins; a missing or empty one
                    // falls back to FormTitle, which Execute has just set to Title.
                    if (GradingStateManager.FormTitlesByFile.TryGetValue(fileName, out string title) && !string.IsNullOrEmpty(title))
                    {
                        PaletteSetServices.ShowProgressPalette(title, initialView, true);
                    }
                    else
                    {
                        PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, initialView, true);
                    }
                });
                task.OnStartOperationWithUIAsync();
            }
        }
    }
}
