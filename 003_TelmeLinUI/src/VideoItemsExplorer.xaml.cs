using System.Windows.Controls;
using System.Windows;

using VD.Web.Feed;
using VD.Core.Evvezo;
using VD.Core.Common;
using VD.Core;
using VD.Feed;
using VD.Web.Crawling;
using VD.Core.Essentials;
using VD.Core.Video.Search;
using VD.Core.ErrorManagement;
using System.Windows.Controls.Primitives;
using NLog;

namespace TelmeLin.UI
{
    public class GridViewTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate
            SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;

            if (element != null && item != null)
            {
                if (item is FeedItemInfo)
                    return element.FindResource("FeedItemTemplate") as DataTemplate;
                else
                    return element.FindResource("VideoItemTemplate") as DataTemplate;
            }
            else
            {
                return element.FindResource("VideoItemTemplate") as DataTemplate;
            }
        }
    }
}
