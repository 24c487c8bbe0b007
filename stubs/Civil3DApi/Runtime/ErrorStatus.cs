// Stand-in for the host's API (Autodesk.AutoCAD.Runtime.ErrorStatus), written for this project.
namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        NotImplementedYet = 3,
        NotApplicable = 4,
        InvalidInput = 5,
        OutOfRange = 9,
        NullObjectId = 41,
        NullHandle = 43,
        WrongObjectType = 52,
        InvalidIndex = 57,
        UnknownHandle = 58,
        KeyNotFound = 59,
        DuplicateKey = 60,
        DuplicateRecordName = 61,
        WasErased = 83,
        NotOpenForWrite = 84,
        NoDatabase = 86,
        NoActiveTransactions = 94,
        NotTopTransaction = 95,
        FileNotFound = 105,
        FilerError = 114,
        CannotBeErasedByCaller = 121,
        AlreadyInDb = 136,
        NotInDatabase = 138,
        InvalidKey = 146,
        NotInBlock = 150,
        WrongDatabase = 154,
        DegenerateGeometry = 185,
        InvalidExtents = 200,
        OnLockedLayer = 216,
        NotThatKindOfClass = 234,
        InvalidSymbolTableName = 287,
        UserBreak = 501,
    }
}
