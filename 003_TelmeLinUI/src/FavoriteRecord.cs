using System.Web;
using Core;
using TelmeLin.UI.Localization;
using Proxy;
using VD.Core;
using VD.Core.Common;
using VD.Core.DS.Data;
using VD.Core.DVDBurning;
using VD.Core.Helpers;
using VD.Core.Parser;
using VD.Core.VideoConvert;
using Settings = VD.Core.Settings;

namespace TelmeLin.UI
{
    /// <summary>
    /// Adds no members of its own; a favourite is stored exactly like a directory record.
    /// </summary>
    internal class FavoriteRecord : DirectoryRecord
    {
        public FavoriteRecord() : base() { }
    }
}
