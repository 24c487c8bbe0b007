// Stand-in for Autodesk.Aec.ApplicationServices.DrawingSetupVariables (the host's API), written for this project.
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.ApplicationServices
{
    // A drawing's AEC setup: the linear unit its values are given in.
    public sealed class DrawingSetupVariables
    {
        private static readonly ConditionalWeakTable<Database, DrawingSetupVariables> Instances = new ConditionalWeakTable<Database, DrawingSetupVariables>();

        public static DrawingSetupVariables GetInstance(Database database, bool openForWrite) =>
            Instances.GetValue(database, db => new DrawingSetupVariables());

        public string LinearUnit { get; set; } = "Feet";
    }
}
