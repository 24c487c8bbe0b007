/*
 * Lets the user pick a JSON file, keeps its path and raw text, and can try to read that text as
 * one of three shapes. The browse command opens a file dialog and, on confirmation, sets
 * SelectedFile and then calls FetchFile. FetchFile stores the text in Json and, when Deserialize
 * is true, keeps the first shape that parses: edge dictionary, then a single block lots object,
 * then a list of block lots. Block lot results are written to the debug log lot by lot, and
 * failures are shown in a message box instead of being thrown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    using System;
    using System.IO;

    public class FileBrowserViewModel : ViewModelBase
    {
        private string _selectedFile;
        /// <summary>
        /// Nothing changes this flag, so the browse command can always execute.
        /// </summary>
        private bool _canExecute = true;

        /// <summary>
        /// With deserialize false, a load fills only SelectedFile and Json and leaves both
        /// deserialized properties untouched.
        /// </summary>
        public FileBrowserViewModel(bool deserialize = true)
        {
            BrowseFileCommand = new RelayCommand(BrowseFile, param => _canExecute );
            Deserialize = deserialize;
        }

        public string SelectedFile
        {
            get { return _selectedFile; }
            set
            {
                if (_selectedFile != value)
                {
                    _selectedFile = value;
                    OnPropertyChanged(nameof(SelectedFile));
                }
            }
        }

        public ICommand BrowseFileCommand { get; }
        public bool Deserialize { get; }
        /// <summary>
        /// These two properties are set only by FetchFile, and neither is cleared when a later file
        /// parses as the other shape, so an earlier result can remain alongside a newer one.
        /// </summary>
        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> DeserializedEdgeWrapperBaseDictionnary { get; private set; }
        public List<BlockLots> DeserializedBlockLots { get; private set; }
        public string Json { get; private set; }

        private void BrowseFile(object obj)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "JSON files (*.json)|*.json";
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // SelectedFile must be set before FetchFile runs, because FetchFile reads the
                    // path from it.
                    SelectedFile = openFileDialog.FileName;
                    FetchFile();
                }
            }
        }

        private void FetchFile()
        {
            try
            {
                // A path that does not exist ends the load silently, with no message and no
                // property change.
                if (File.Exists(SelectedFile))
                {
                    // Json is assigned before the Deserialize check, so it holds the file text
                    // even when deserialization is off.
                    Json = File.ReadAllText(SelectedFile);
                    if (!Deserialize) return;

                    // All three parse attempts run on every load, and the if chain below keeps
                    // only the first that succeeds, so a text matching several shapes is treated
                    // as an edge dictionary.
                    bool result = JsonServices<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>.TryGetEdgeDictionary(Json, out var edgeDictionary);
                    bool result2 = JsonServices<BlockLots>.TryGetBlockLots(Json, out var blockLot);
                    bool result3 = JsonServices<List<BlockLots>>.TryGetBlockLotsList(Json, out var blockLots);

                    if (result)
                    {
                        DeserializedEdgeWrapperBaseDictionnary = edgeDictionary;
                        // For an empty dictionary First throws after the assignment, so the catch
                        // reports a parse error while the dictionary stays stored.
                        MessageBox.Show($"First key: {edgeDictionary.Keys.First()}");
                    }
                    else if (result2)
                    {
                        // A single object is wrapped in a one-item list so DeserializedBlockLots
                        // has the same form as in the list case.
                        DeserializedBlockLots = new List<BlockLots> { blockLot };
                        DeconstructBlockLots(blockLot);
                    }
                    else if (result3)
                    {
                        DeserializedBlockLots = blockLots;
                        foreach (var block in blockLots)
                        {
                            DeconstructBlockLots(block);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Unknown JSON format");
                    }
                }
            }
            catch (Exception ex)
            {
                // This also reports file read failures and exceptions thrown while logging block
                // lots.
                MessageBox.Show($"Error parsing JSON file: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs the details of each lot of the block; a null Lots collection would throw here.
        /// </summary>
        private void DeconstructBlockLots(BlockLots block)
        {
            GradingFeatureLinesLogger.Debug($"\nBlock lot version: {block.Version}\n");
            foreach (var lot in block.Lots)
            {
                GradingFeatureLinesLogger.Debug($"\nLot id: {lot.Id}\n");
                GradingFeatureLinesLogger.Debug($"\nLot grading status: {lot.LotGradingStatus}\n");
                GradingFeatureLinesLogger.Debug($"\nIs corner: {lot.IsCorner}\n");
                GradingFeatureLinesLogger.Debug($"\nRW distance: {lot.RightOfWaysDistance}\n");
                GradingFeatureLinesLogger.Debug($"\nLot type: {lot.LotType}\n");
                GradingFeatureLinesLogger.Debug($"\nFinished floor: {lot.FinishedFloor}\n");
                // When DrivewaySlope is null the lifted comparison is false and the loop is
                // skipped; slopes are numbered from one, so two slopes log as "1 - first" and "2 -
                // second".
                for (int i = 0; i < lot.DrivewaySlope?.Count; i++)
                {
                    var drivewaySlope = lot.DrivewaySlope[i];
                    GradingFeatureLinesLogger.Debug($"\nDriveway slope: {i + 1} - {drivewaySlope}\n");
                }
                GradingFeatureLinesLogger.Debug($"\nRequires easement: {lot.RequiresEasement}\n");
            }
        }
    }
}
