using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;

namespace SolmeRen.TreeView
{
	public class MultiselectTreeView : System.Windows.Controls.TreeView
	{
		private const string SELECTABLE_ITEM = "selectableItem";
		private TreeViewItem lastSelectedItem;
		/// <summary>
		/// The control keeps its own selection list, because WPF TreeView only supports a single
		/// selected item.
		/// </summary>
		private List<TreeViewItem> selectedItems = new List<TreeViewItem>();

		public MultiselectTreeView()
		{
			this.SelectedItemChanged += OnSelectedItemChanged;
			this.MouseRightButtonDown += OnMouseRightButtonDown;
			this.MouseLeftButtonUp += OnMouseLeftButtonUp;
			this.Focusable = true;
		}

		private Dictionary<DataTemplateKey, DataTemplate> templates = new Dictionary<DataTemplateKey, DataTemplate>();

		public List<TreeViewItem> SelectedItems
		{
			get { return this.selectedItems; }
		}

		private bool CtrlPressed
		{
			get { return (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)); }
		}

		private bool ShiftPressed
		{
			get { return (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift)); }
		}

		/// <summary>
		/// Finds the corresponding treeviewItem associated with the treeview item item
		/// </summary>
		/// <param name="parentContainer">Parent ItemsControl</param>
		/// <param name="itemToSelect">Object to select</param>
		/// <returns></returns>
		public TreeViewItem FindTreeViewItem(ItemsControl parentContainer, object itemToSelect)
		{
			// ContainerFromItem only searches one level, so the search recurses into each
			// generated container. Collapsed or unloaded branches have no containers, so null is
			// returned for them.
			TreeViewItem itemContainer =
				parentContainer.ItemContainerGenerator.ContainerFromItem(itemToSelect)
					as TreeViewItem;

			if (itemContainer != null)
			{
				return itemContainer;
			}
			foreach (object item in parentContainer.Items)
			{
				itemContainer = parentContainer.ItemContainerGenerator.ContainerFromItem(item)
					as TreeViewItem;
				if (itemContainer != null)
				{
					TreeViewItem returnContainer = FindTreeViewItem(itemContainer, itemToSelect);
					if (returnContainer != null)
					{
						return returnContainer;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Called every time a new item is selected.
		/// Select or deselect based on what keys were pressed. Display appropriate feedback to the user
		/// </summary>
		protected virtual void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			TreeViewItem item = FindTreeViewItem(this, e.NewValue);
			if (item != null)
			{
				// Do not allow the system to automatically toggle the selected state of the tree view when selected...
				// Need to use a seperate system for determining selected items and paint selections accordingly.
				item.IsSelected = false;

				// Items already selected are left alone, so clicking again does not toggle them
				// off here.
				if(SelectedItems.Contains(item))
				{
					return;
				}

				SetSelections(item);
				lastSelectedItem = item;
			}
		}

		protected TreeViewItem LastSelectedItem
		{
			get 
			{
				return lastSelectedItem;
			}
		}

		public void SetSelections(TreeViewItem treeViewItem)
		{
			if (treeViewItem == null)
			{
				return;
			}

			// The clicked item is toggled first; the Shift and Ctrl handling below works with the
			// list that results.
			ChangeSelectedState(treeViewItem);

			ItemsControl parentTreeViewItem = null;

			// Top-level nodes have the tree itself as their container parent.
			if (((TreeViewItemViewModel)treeViewItem.Header).Parent == null)
			{
				parentTreeViewItem = this;
			}
			else
			{
					TreeViewItemViewModel parentNode = ((TreeViewItemViewModel)treeViewItem.Header).Parent;

					if(parentNode != null)
					{
						parentTreeViewItem = FindTreeViewItem(this, parentNode);
					}
			}

			// Shift key is used to do a multiple selects
			if (parentTreeViewItem != null && ShiftPressed && SelectedItems.Count > 0 && ((TreeViewItemViewModel)SelectedItems[0].DataContext).Parent == ((TreeViewItemViewModel)treeViewItem.DataContext).Parent)
			{
				// See if the current list of selected items is sibling to one another
				int index = parentTreeViewItem.ItemContainerGenerator.IndexFromContainer(treeViewItem);
				// The range runs from the first to the last entry of the selection list; for
				// example, indices 2 and 5 select items 2 to 5, in either order.
				int firstChildIndex = GetFirstChildSelectedIndex(parentTreeViewItem);
				int lastChildIndex = GetLastChildSelectedIndex(parentTreeViewItem);

				if (firstChildIndex != -1)
				{
					if (firstChildIndex < lastChildIndex)
					{
						for (int i = firstChildIndex; i < lastChildIndex + 1; i++)
						{
							TreeViewItem item = FindTreeViewItem(parentTreeViewItem, parentTreeViewItem.Items[i]);
							Select(item);
						}
					}
					else if (firstChildIndex > lastChildIndex && lastChildIndex > -1)
					{
						for (int i = lastChildIndex; i < firstChildIndex + 1; i++)
						{
							TreeViewItem item = FindTreeViewItem(parentTreeViewItem, parentTreeViewItem.Items[i]);
							Select(item);
						}
					}
				}
			}
			else if (!CtrlPressed || (SelectedItems.Count > 0 && !SelectedItems[0].DataContext.GetType().Equals(treeViewItem.DataContext.GetType())) || (SelectedItems.Count > 0 && ((TreeViewItemViewModel)SelectedItems[0].DataContext).Parent != ((TreeViewItemViewModel)treeViewItem.DataContext).Parent))
			{
				// Clean up everything that isn't a sibling of the selected node
				List<TreeViewItem> newSelectedItems = new List<TreeViewItem>();

				// A copy is made because Deselect removes items from selectedItems during the
				// loop.
				foreach (TreeViewItem item in selectedItems)
				{
					newSelectedItems.Add(item);
				}

				if (treeViewItem != lastSelectedItem)
				{
					foreach (TreeViewItem item in newSelectedItems)
					{
						if (!item.Equals(treeViewItem))
						{
							Deselect(item);
						}
					}
				}
			}

			// Select / DeSelect any un-selected items
			foreach(TreeViewItem item in SelectedItems)
			{
				TreeViewItemViewModel tn = (TreeViewItemViewModel)item.DataContext;
				
				if (!tn.IsSelected)
				{
					Select(item);
				}
			}
			
		}

		private int GetFirstChildSelectedIndex(ItemsControl parentItem)
		{
			ItemCollection items;

			if (parentItem == null)
			{
				items = this.Items;
			}
			else
			{
				items = parentItem.Items;
			}
			// These indexes use Header as the item, and they expect SelectedItems to be non-empty.
			TreeViewItem item = SelectedItems[0];
			return (items.IndexOf(item.Header));
		}

		private int GetLastChildSelectedIndex(ItemsControl parentItem)
		{
			ItemCollection items;

			if (parentItem == null)
			{
				items = this.Items;
			}
			else
			{
				items = parentItem.Items;
			}

			TreeViewItem item = SelectedItems[SelectedItems.Count - 1];
			return (items.IndexOf(item.Header));
		}

		public virtual ISelectable GetSelectable(TreeViewItem treeViewItem)
		{
			// Data templates are cached by view model type; a template missing from resources
			// gives null and no cache entry.
			DataTemplateKey key = new DataTemplateKey(treeViewItem.DataContext.GetType());

			try
			{
				ContentPresenter contentPresenter = GetFrameworkElementByName<ContentPresenter>(treeViewItem);
				DataTemplate dataTemplate = null;
				if (templates.ContainsKey(key))
				{
					dataTemplate = templates[key];
				}
				else
				{
					dataTemplate = treeViewItem.FindResource(key) as DataTemplate;
					templates.Add(key, dataTemplate);
				}

				// The template must name its highlight element "selectableItem" for selection
				// painting to work.
				return dataTemplate.FindName(SELECTABLE_ITEM, contentPresenter) as ISelectable;
			}
			catch (ResourceReferenceKeyNotFoundException)
			{
				return null;
			}
		}

		private void Select(TreeViewItem treeViewItem)
		{
			// A duplicate select is ignored, so an item is never listed twice.
			if (selectedItems.Contains(treeViewItem))
			{
				return;
			}

			ISelectable selectableItem = GetSelectable(treeViewItem);
			
			if (selectableItem != null)
			{
				selectableItem.Select();
			}

			selectedItems.Add(treeViewItem);

			TreeViewItemViewModel tn = (TreeViewItemViewModel)treeViewItem.Header;
			tn.IsSelected = true;
		}

		protected void Deselect(TreeViewItem treeViewItem)
		{
			ISelectable selectableItem = GetSelectable(treeViewItem);

			if (selectableItem != null)
			{
				selectableItem.Deselect();
			}

			selectedItems.Remove(treeViewItem);

			TreeViewItemViewModel tn = (TreeViewItemViewModel)treeViewItem.Header;
			tn.IsSelected = false;
		}

		private void ChangeSelectedState(TreeViewItem treeViewItem)
		{
			if (!selectedItems.Contains(treeViewItem))
			{
				Select(treeViewItem);
			}
			else
			{
				Deselect(treeViewItem);
			}
			
		}

		/// <summary>
		/// Get the child item of a particular type based on a reference element
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="referenceElement"></param>
		/// <returns></returns>
		protected static T GetFrameworkElementByName<T>(FrameworkElement referenceElement)
		where T : FrameworkElement
		{
			FrameworkElement child = null;

			// Depth-first search of the visual tree that returns the first element whose exact
			// type is T; subclasses do not match.
			for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(referenceElement); i++)
			{
				child = VisualTreeHelper.GetChild(referenceElement, i) as FrameworkElement;

				if (child != null && child.GetType() == typeof(T))
				{
					break;
				}
				else if (child != null)
				{
					child = GetFrameworkElementByName<T>(child);

					if (child != null && child.GetType() == typeof(T))
					{
						break;
					}
				}
			}
			return child as T;
		}

		/// <summary>
		/// Called when user releases the left mouse button.
		/// Select the node when the user releases after just a quick mouse click.
		/// if shift or ctrl are held then do nothing.
		/// </summary>
		private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// With Ctrl or Shift held, selection is left to OnSelectedItemChanged.
			if (CtrlPressed || ShiftPressed)
			{
				// Do not alter select items when the user is trying to multiselect
				return;
			}
			if ((e.OriginalSource is TextBlock) && (((TextBlock)e.OriginalSource).DataContext is TreeViewItemViewModel))
			{
				TreeViewItemViewModel tnpOriginalSource = (TreeViewItemViewModel)((TextBlock)e.OriginalSource).DataContext;
				TreeViewItem originalSource = FindTreeViewItem(this, tnpOriginalSource);

				// Deselect the selections
				foreach (TreeViewItem item in selectedItems.ToArray())
				{
					ChangeSelectedState(item);
				}

				SetSelections(originalSource);
			}
		}

		private void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			if ((e.OriginalSource is TextBlock) && (((TextBlock)e.OriginalSource).DataContext is TreeViewItemViewModel))
			{
				TreeViewItemViewModel tnpOriginalSource = (TreeViewItemViewModel)((TextBlock)e.OriginalSource).DataContext;
				TreeViewItem originalSource = FindTreeViewItem(this, tnpOriginalSource);

				// Either the user clicked on nothing or something outside of the tree view
				if (originalSource == null)
				{
					return;
				}

				// Right-clicking an unselected item without Ctrl makes it the only selection, so
				// context actions apply to it.
				if (!CtrlPressed && !SelectedItems.Contains(originalSource))
				{
					// Toggling native selection gives the item focus while leaving native
					// selection off.
					originalSource.IsSelected = true;
					originalSource.IsSelected = false;

					List<TreeViewItem> newSelectedItems = new List<TreeViewItem>();

					foreach (TreeViewItem item in SelectedItems)
					{
						newSelectedItems.Add(item);	
					}

					foreach (TreeViewItem item in newSelectedItems)
					{
						Deselect(item);
					}

					Deselect(originalSource);
					Select(originalSource);
				}
			}
		}
	}
}
