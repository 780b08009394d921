/*
 * Hands out Avalonia cursors for the drawing tools from a cache keyed by standard cursor type, so
 * every read of a property returns the same Cursor object for that type. Several tools share a
 * type and so one object: CrMove and CrReadyMove both give the SizeAll cursor, and five tools give
 * the Cross cursor.
 */
using System.Collections.Generic;
using Avalonia.Input;

namespace Drawio
{
    /// <summary>
    /// Mouse cursors of the drawing tools (standard cursors, made on first use).
    /// </summary>
    public static class Resource
    {
        private static readonly Dictionary<StandardCursorType, Cursor> Cursors = new Dictionary<StandardCursorType, Cursor>();

        private static Cursor Get(StandardCursorType type)
        {
            // A miss creates the cursor once and stores it before returning; later reads of any
            // property with the same type get that stored object.
            if (!Cursors.TryGetValue(type, out var cursor))
                Cursors[type] = cursor = new Cursor(type);
            return cursor;
        }

        public static Cursor CrSelect => Get(StandardCursorType.Arrow);
        public static Cursor CrReadyMove => Get(StandardCursorType.SizeAll);
        public static Cursor CrMove => Get(StandardCursorType.SizeAll);
        public static Cursor CrRotate => Get(StandardCursorType.Hand);
        public static Cursor CrConnect => Get(StandardCursorType.Cross);
        public static Cursor CrRectangle => Get(StandardCursorType.Cross);
        public static Cursor CrEllipse => Get(StandardCursorType.Cross);
        public static Cursor CrLine => Get(StandardCursorType.Cross);
        public static Cursor CrGrid => Get(StandardCursorType.Cross);
        public static Cursor CrGroup => Get(StandardCursorType.Arrow);
        public static Cursor CrText => Get(StandardCursorType.Ibeam);
        public static Cursor CrJack => Get(StandardCursorType.Hand);
        public static Cursor CrJumpSrc => Get(StandardCursorType.Hand);
        public static Cursor CrJumpDst => Get(StandardCursorType.Hand);
    }
}
