/*
 * Tree item container that knows how deeply it is nested, and makes every nested child container a
 * TreeListViewItem as well, so the depth can be found by walking up the tree.
 */
using System.Windows.Controls;
using System.Windows;

namespace GUILib.Controls.TreeListView
{
    public class TreeListViewItem : TreeViewItem
    {
        private int __Level = -1;

        public int Level
        {
            get
            {
                // On the first read the level is the owning container's Level plus one, or 0 when
                // the owner is not a TreeListViewItem. The value is then cached; -1 means it has
                // not been computed yet.
                if ((__Level == -1)) {
                    TreeListViewItem parent = (TreeListViewItem.ItemsControlFromItemContainer(this) as TreeListViewItem);
                    __Level = 
                        parent == null ? 
                        0 : 
                        parent.Level + 1;
                }
                return __Level;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is TreeListViewItem);
        }
    }
}
