using Autodesk.AutoCAD.ApplicationServices;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Keys and accessors of the values the review keeps in a drawing's user data.
    /// </summary>
    internal static class ReviewDocumentUserData
    {
        /// <summary>Whether the review session of the drawing is set up.</summary>
        public const string SessionInitialized = "LORDETEC.Review.SessionInitialized";

        /// <summary>The stored value, or null when the key is not set.</summary>
        public static object GetUserData(this Document document, string key)
        {
            return document.UserData[key];
        }

        /// <summary>Stores the value; null removes the key.</summary>
        public static void SetUserData(this Document document, string key, object value)
        {
            if (value == null)
                document.UserData.Remove(key);
            else
                document.UserData[key] = value;
        }
    }
}
