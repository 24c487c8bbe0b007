/*
 * Lets a user pick a JSON file and reads its whole text into Json. Unless built with deserialize
 * false, it then tries three shapes: a string-keyed dictionary of edge-wrapper lists, a single
 * BlockLots, or a list of BlockLots. The first shape that succeeds, in that order, sets the
 * matching public property. Block-lot results are also written field by field to the grading
 * feature-line debug logger. Results appear only through properties set after the dialog closes.
 * Exceptions while reading or parsing show a message box instead of propagating.
 */
using LORDETEC.Civil3D.Common.Dtos;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class FileBrowserViewModel : ViewModelBase
    {
        private string _selectedFile;
        private bool _canExecute = true;
        
        /// <summary>
        /// Passing false makes FetchFile stop after storing the raw text.
        /// </summary>
        public FileBrowserViewModel(bool deserialize = true)
        {
            BrowseFileCommand = new RelayCommand(BrowseFile, param => _canExecute);
            Deserialize = deserialize;
        }

        public string SelectedFile
        {
            get => _selectedFile;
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
        /// Neither result property is cleared when a later file takes another branch, so the two
        /// can hold data from different files.
        /// </summary>
        public Dictionary<string, List<SimplifiedEdgeWrapperBase>> DeserializedEdgeWrapperBaseDictionnary { get; private set; }
        public List<BlockLots> DeserializedBlockLots { get; private set; }
        public string Json { get; private set; }

        private void BrowseFile(object obj)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Filter = "JSON files (*.json)|*.json";
                // The dialog always starts in Documents, not at the previously selected file.
                dialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SelectedFile = dialog.FileName;
                    // SelectedFile must be set first because FetchFile reads the path from that
                    // property.
                    FetchFile();
                }
            }
        }

        private void FetchFile()
        {
            try
            {
                // A path that does not exist leaves every result untouched and shows no message.
                if (File.Exists(SelectedFile))
                {
                    this.Json = File.ReadAllText(SelectedFile);
                    if (!Deserialize)
                        return;
                    // All three attempts run every time; the if-chain below only decides which
                    // result is kept. Text that fits several shapes is taken as the edge
                    // dictionary first.
                    var isSlope = JsonServices<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>.TryGetEdgeDictionary(Json, out var deserialized);
                    var isBlockLot = JsonServices<BlockLots>.TryGetBlockLots(Json, out var deserializedBlockLots);
                    var isBlockLotList = JsonServices<List<BlockLots>>.TryGetBlockLotsList(Json, out var deserializedBlockLotsList);
                    if (isSlope)
                    {
                        DeserializedEdgeWrapperBaseDictionnary = deserialized;
                        // First() throws on an empty dictionary. The catch below then reports a
                        // parse error even though the dictionary property has already been
                        // assigned.
                        System.Windows.Forms.MessageBox.Show("First key: " + deserialized.Keys.First());
                    }
                    else if (isBlockLot)
                    {
                        // A single object is wrapped in a one-element list so that
                        // DeserializedBlockLots is a list in either branch.
                        DeserializedBlockLots = new List<BlockLots> { deserializedBlockLots };
                        DeconstructBlockLots(deserializedBlockLots);
                    }
                    else if (isBlockLotList)
                    {
                        DeserializedBlockLots = deserializedBlockLotsList;
                        foreach(var block in deserializedBlockLotsList)
                        {
                            DeconstructBlockLots(block);
                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Unknown JSON format");
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error parsing JSON file: " + ex.Message);
            }
        }

        /// <summary>
        /// Only logs; nothing is written back to the block or the view model.
        /// </summary>
        private void DeconstructBlockLots(BlockLots block) 
        {
            Loggers.GradingFeatureLinesLogger.Debug("\nBlock lot version: " + block.Version + "\n");
            foreach(var lot in block.Lots)
            {
                Loggers.GradingFeatureLinesLogger.Debug($"\nLot id: {lot.Id}\n");
                Loggers.GradingFeatureLinesLogger.Debug($"\nLot grading status: {lot.LotGradingStatus}\n");
                Loggers.GradingFeatureLinesLogger.Debug($"\nIs corner: {lot.IsCorner}\n");
                Loggers.GradingFeatureLinesLogger.Debug($"\nRW distance: {lot.RightOfWaysDistance}\n");
                Loggers.GradingFeatureLinesLogger.Debug($"\nLot type: {lot.LotType}\n");
                Loggers.GradingFeatureLinesLogger.Debug($"\nFinished floor: {lot.FinishedFloor}\n");
                // With a null DrivewaySlope, the lifted comparison is false and the loop is
                // skipped. Two slopes are logged as "1 - …" and "2 - …".
                for (int i = 0; i < lot.DrivewaySlope?.Count; i++)
                {
                    var drivewaySlope = lot.DrivewaySlope[i];
                    Loggers.GradingFeatureLinesLogger.Debug($"\nDriveway slope: {i + 1} - {drivewaySlope}\n");
                }
                Loggers.GradingFeatureLinesLogger.Debug($"\nRequires easement: {lot.RequiresEasement}\n");
            }
        }
    }
}
