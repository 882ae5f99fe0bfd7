/*
 * Edits one mod package in a WPF panel. Assigning ModPackage copies the package's metadata into
 * the form, rebuilds the destination folder tree from its file actions and fills the two texture
 * lists, while the text and combo handlers write each edit straight back into the same package.
 * The package's action list is the shared state: the tree only mirrors destination folders, each
 * node's Tag holding its backslash path, and the file list is rebuilt from the actions whose
 * directory equals the selected node's Tag. Dropping files or folders on the tree or file list
 * turns them into placement actions, or into texture-injection actions for .pdi files, and
 * dropping .iff files on the high-colour or palettized lists appends them to one action of that
 * kind. Texture rows are made in two passes: first the row from the raw bytes, then parsing and
 * image loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LibCalvevik;
using Microsoft.Win32;

using Path = System.IO.Path;

namespace PowerTool_WPF
{
	/// <summary>
	/// Interaction logic for ModWorkspace.xaml
	/// </summary>
	public partial class ModWorkspace : UserControl
	{
		/// <summary>
		/// Heading shown in place of the mod name while no package is assigned; ShowSelectItem also
		/// hides the editing area at the same time.
		/// </summary>
		private const string SELECT_ITEM = "Select a mod";

		/// <summary>
		/// Used by the constructor and by the ModPackage setter when it is given null.
		/// </summary>
		private void ShowSelectItem()
		{
			this.wrkSpace.Visibility = Visibility.Hidden;
			this.txtWorkspaceTitle.Text = SELECT_ITEM;
		}

		/// <summary>
		/// Package being edited, null until the setter receives one; handlers other than
		/// txtModType_SelectionChanged reach into it without a null check.
		/// </summary>
		private ModPack modPackage = null;

		/// <summary>
		/// Assigning a package rebuilds the whole view from it; assigning null only hides the
		/// editor and returns early, leaving the old fields, tree and lists as they were.
		/// </summary>
		public ModPack ModPackage
		{
			get { return modPackage; }
			set
			{
				this.modPackage = value;

				if (modPackage != null)
				{
					this.wrkSpace.Visibility = Visibility.Visible;
					this.txtWorkspaceTitle.Text = modPackage.Name;
				}
				else
				{
					this.ShowSelectItem();
					return;
				}

				this.txtModName.Text = modPackage.Name;
				this.txtModDescription.Text = modPackage.Description;
				// The date is written in the same yyyyMMdd form that txtModReleaseDate_TextChanged
				// accepts back.
				this.txtModReleaseDate.Text = modPackage.Date.ToString("yyyyMMdd");
				this.txtModAuthor.Text = modPackage.Author;
				// Maps the enum onto the same six texts that txtModType_SelectionChanged maps
				// back; any other value leaves the previous text in place.
				switch (modPackage.Type)
				{
					case ModPack.ModType.Car:
						this.txtModType.Text = "Car";
						break;
					case ModPack.ModType.Track:
						this.txtModType.Text = "Track";
						break;
					case ModPack.ModType.Horn:
						this.txtModType.Text = "Horn";
						break;
					case ModPack.ModType.Profile:
						this.txtModType.Text = "Profile";
						break;
					case ModPack.ModType.Bookmark:
						this.txtModType.Text = "Bookmark";
						break;
					case ModPack.ModType.Other:
						this.txtModType.Text = "Other";
						break;
				}
				this.imgModImage.Source = App.GetImageStream(modPackage.Thumbnail);

				// remove anything that was here already
				this.tviCalvevikTargetRoot.Items.Clear();
				this.lstTargetFolderFiles.Items.Clear();

				// The stand-alone pane is refilled only later, when a stand-alone pack action is
				// picked in the file list.
				this.lstStandAloneTextures.Items.Clear();

				this.lstPalettizedTextures.Items.Clear();
				this.lstHighColorTextures.Items.Clear();
				// Each action lands in one place: file and stand-alone pack actions become folder
				// nodes, and the two texture-list kinds become rows in their own list.
				foreach (ModPack.ModAction ma in modPackage.Actions)
				{
					if (ma.Type == ModPack.ModAction.ActionType.PlaceFile
						|| ma.Type == ModPack.ModAction.ActionType.ReplaceFile
						|| ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoStandAlonePack)
					{
						// make sure the folder path given is present in the tree view, create nonexisting containing folders
						string targetPath = Path.GetDirectoryName(ma.DestinationFilePath);
						// CreatePath splits on backslashes, so a leading one would give an empty
						// first folder name; e.g. "\Data\Cars\car.pdi" yields directory
						// "\Data\Cars" and then "Data\Cars".
						if (targetPath.StartsWith("\\"))
						{
							targetPath = targetPath.Substring(1);
						}

						// A destination right in the installation root needs no folder node.
						if (targetPath.Length > 0)
							this.CreatePath(tviCalvevikTargetRoot, targetPath);
					}
					else if (ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoHighColorPacks)
					{
						// Rows are first made from the raw bytes, then a second pass parses each
						// one and loads its image; that pass walks the whole list, not only the
						// rows just added.
						foreach (IFF texture in ma.Textures)
						{
							ListViewItem item = GetListViewItemFromTexture(texture.Name, texture.Data);
							this.lstHighColorTextures.Items.Add(item);
						}

						foreach (ListViewItem item in this.lstHighColorTextures.Items)
						{
							// continue loading images
							TextureListViewItemContinueImageLoad(item);
							this.lstHighColorTextures.Refresh();
						}
					}
					else if (ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoPalettizedPacks)
					{
						foreach (IFF texture in ma.Textures)
						{
							ListViewItem item = GetListViewItemFromTexture(texture.Name, texture.Data);
							this.lstPalettizedTextures.Items.Add(item);
						}

						foreach (ListViewItem item in this.lstPalettizedTextures.Items)
						{
							// continue loading images
							TextureListViewItemContinueImageLoad(item);
							this.lstPalettizedTextures.Refresh();
						}
					}
				}

				// simulate unselect and select again
				this.tviCalvevikTargetRoot.IsSelected = false;
				// Setting IsSelected to true on a node that is already selected raises nothing, so
				// clearing it first makes the tree report a selection change for the root afresh.
				this.tviCalvevikTargetRoot.IsSelected = true;
			}
		}

		/// <summary>
		/// Finds or builds one node per backslash-separated segment of relativePath under root,
		/// reusing a child whose name matches and recursing on the rest; e.g. "Data\Cars" finds or
		/// makes "Data", then calls itself with "Cars" on that node.
		/// </summary>
		private void CreatePath(TreeViewItem root, string relativePath)
		{
			string desiredName = relativePath.Split('\\')[0];

			TreeViewItem targetFolderItem = null;
			foreach (TreeViewItem item in root.Items)
			{
				// Every node made in this file has a DockPanel header whose child 0 is the spacer
				// glyph and child 1 the name; a header of any other shape would throw here.
				DockPanel dp = item.Header as DockPanel;

				TextBlock spacer = dp.Children[0] as TextBlock;
				TextBlock nameHolder = dp.Children[1] as TextBlock;
				// Folder names are matched case-insensitively, so "Data" and "data" share one tree
				// node, and the file list compares paths the same way.
				if (nameHolder.Text.Equals(desiredName, StringComparison.InvariantCultureIgnoreCase))
				{
					targetFolderItem = item;
					break;
				}
			}

			// create missing folder
			if (targetFolderItem == null)
			{
				TextBlock spacer = new TextBlock();
				TextBlock nameHolder = new TextBlock();
				DockPanel dp = null;
				// The new node copies the spacer text and both fonts from its parent's header, so
				// nested folders look like the root.
				dp = root.Header as DockPanel;
				spacer = dp.Children[0] as TextBlock;
				nameHolder = dp.Children[1] as TextBlock;

				targetFolderItem = new TreeViewItem();
				DockPanel dpNew = new DockPanel();

				TextBlock spacerNew = new TextBlock();
				spacerNew.Text = spacer.Text;
				spacerNew.FontFamily = spacer.FontFamily;
				spacerNew.FontSize = spacer.FontSize;

				TextBlock nameHolderNew = new TextBlock();

				// get full path up to here and save it in the tag
				string folderValue = desiredName;
				// The Tag is built by prefixing the Tag of root, then of each visual parent that
				// is itself a TreeViewItem, joined with backslashes; with a parent tagged "\Data"
				// as the only node visited, "Cars" becomes "\Data\Cars", the form
				// ShowFileListFromActions compares destinations against.
				TreeViewItem p = root;
				while (p != null)
				{
					folderValue = (string)p.Tag + @"\" + folderValue;
					if (System.Windows.Media.VisualTreeHelper.GetParent(p) is TreeViewItem)
					{
						p = (System.Windows.Media.VisualTreeHelper.GetParent(p) as TreeViewItem);
					}
					else
					{
						p = null;
					}
				}
				targetFolderItem.Tag = folderValue;

				nameHolderNew.Text = desiredName;
				nameHolderNew.FontFamily = nameHolder.FontFamily;
				nameHolderNew.FontSize = nameHolder.FontSize;

				dpNew.Children.Add(spacerNew);
				dpNew.Children.Add(nameHolderNew);

				targetFolderItem.Header = dpNew;
				root.Items.Add(targetFolderItem);
			}

			// Recursion ends on the last segment; e.g. "Data\Cars" cuts off "Data" plus one
			// character for the separator, leaving "Cars", which holds no backslash and stops.
			if (relativePath.Contains(@"\"))
			{
				string lefovers = relativePath.Substring(desiredName.Length + 1);
				this.CreatePath(targetFolderItem, lefovers);
			}
		}

		public ModWorkspace()
		{
			// Under the designer there is no running Application, so the control returns before
			// loading its XAML.
			if (Application.Current == null) return; // preview design

			InitializeComponent();

			// The field is still null here, so a new workspace opens in the select-a-mod state
			// until ModPackage is assigned.
			if (modPackage != null)
			{
				this.wrkSpace.Visibility = Visibility.Visible;
			}
			else
			{
				this.ShowSelectItem();
			}
		}

		/// <summary>
		/// Scrolls by the raw wheel delta: a forward notch gives a positive Delta such as 120 and
		/// moves the offset up by that much; marking the event handled keeps child controls from
		/// scrolling too.
		/// </summary>
		private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			ScrollViewer scrl = (ScrollViewer)sender;
			scrl.ScrollToVerticalOffset(scrl.VerticalOffset - e.Delta);
			e.Handled = true;
		}

		/// <summary>
		/// A package whose file path is null or empty goes through Save As instead of Save.
		/// </summary>
		private void btnModSave_MouseClick(object sender, EventArgs e)
		{
			if (ModPackage.FilePath != null && this.modPackage.FilePath.Length > 0)
			{
				this.modPackage.Save();
			}
			else
			{
				this.btnModSaveAs_MouseClick(sender, e);
			}
		}

		/// <summary>
		/// Cancelling the dialog skips SaveAs entirely.
		/// </summary>
		private void btnModSaveAs_MouseClick(object sender, EventArgs e)
		{
			SaveFileDialog sfd = new SaveFileDialog() { Filter = "Calvevik Mod Packages (*.mhpk)|*.mhpk" };
			if (sfd.ShowDialog() == true)
			{
				this.ModPackage.SaveAs(sfd.FileName);
			}
		}

		/// <summary>
		/// These handlers copy each edit into the package at once, so there is no separate apply
		/// step before saving.
		/// </summary>
		private void txtModName_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.ModPackage.Name = this.txtModName.Text;
		}
		private void txtModAuthor_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.ModPackage.Author = this.txtModAuthor.Text;
		}
		private void txtModDescription_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.ModPackage.Description = this.txtModDescription.Text;
		}
		/// <summary>
		/// Only a complete eight-digit entry that parses exactly as yyyyMMdd updates Date; while
		/// typing, shorter or invalid text leaves the last valid date in the package.
		/// </summary>
		private void txtModReleaseDate_TextChanged(object sender, TextChangedEventArgs e)
		{
			DateTime releaseDate;
			if (this.txtModReleaseDate.Text.Length == 8
				&& DateTime.TryParseExact(this.txtModReleaseDate.Text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out releaseDate))
			{
				this.modPackage.Date = releaseDate;
			}
		}

		#region mod mode: correcting file placements
		/// <summary>
		/// Adds a child under the selected node, or does nothing without a selection; the new node
		/// gets no Tag, so it holds no path for actions to match.
		/// </summary>
		private void btnNewFolder_MouseClick(object sender, EventArgs e)
		{
			TreeView tree = this.treeTargetInstallation;
			if (tree.SelectedItem == null) return;
			TreeViewItem parentItem = tree.SelectedItem as TreeViewItem;
			parentItem.Items.Add(this.CreateNewFolder(parentItem, "NewFolder"));
		}

		/// <summary>
		/// Builds, but does not attach, a folder node whose header copies the spacer text and fonts
		/// from parentItem; the caller adds it and sets any Tag.
		/// </summary>
		private TreeViewItem CreateNewFolder(TreeViewItem parentItem, string desiredName)
		{
			TextBlock spacer = new TextBlock();
			TextBlock nameHolder = new TextBlock();
			DockPanel dp = null;
			dp = parentItem.Header as DockPanel;
			spacer = dp.Children[0] as TextBlock;
			nameHolder = dp.Children[1] as TextBlock;

			TextBlock spacerNew = new TextBlock();
			TextBlock nameHolderNew = new TextBlock();
			DockPanel dpNew = new DockPanel();
			TreeViewItem childFolderItem = new TreeViewItem();

			spacerNew.Text = spacer.Text;
			spacerNew.FontFamily = spacer.FontFamily;
			spacerNew.FontSize = spacer.FontSize;

			nameHolderNew.Text = desiredName;
			nameHolderNew.FontFamily = nameHolder.FontFamily;
			nameHolderNew.FontSize = nameHolder.FontSize;

			dpNew.Children.Add(spacerNew);
			dpNew.Children.Add(nameHolderNew);

			childFolderItem.Header = dpNew;
			return childFolderItem;
		}

		private void btnRemoveFolder_MouseClick(object sender, EventArgs e)
		{
			TreeViewItem folderItem = this.treeTargetInstallation.SelectedItem as TreeViewItem;
			// The root stands for the game folder itself and stays.
			if (folderItem == null || folderItem == this.tviCalvevikTargetRoot) return;
			string crumb = folderItem.Tag as string;
			// A folder made by New folder has no Tag to match actions by; only its node goes.
			if (crumb != null)
			{
				// Removes each action whose destination lies anywhere below the folder, nested
				// subfolders included; e.g. Tag "\Data" drops "\Data\car.pdi" and "\Data\Cars\x"
				// but not "\DataX\y". StartsWith here compares case-sensitively.
				this.modPackage.Actions.RemoveAll(ma => ma.DestinationFilePath != null && ma.DestinationFilePath.StartsWith(crumb + @"\"));
			}
			(folderItem.Parent as ItemsControl).Items.Remove(folderItem);
		}

		/// <summary>
		/// Mirrors a directory on disk into nodes under tvi, depth first; each child's Tag is the
		/// crumb plus its folder name and a trailing backslash, e.g. crumb "Data\" and subfolder
		/// "Cars" give "Data\Cars\".
		/// </summary>
		private void PathToTree(string path, TreeViewItem tvi, string crumb)
		{
			tvi.Tag = crumb;

			string[] subPaths = Directory.EnumerateDirectories(path).ToArray();
			foreach (string p in subPaths)
			{
				DirectoryInfo di = new DirectoryInfo(p);
				TreeViewItem newTvi = CreateNewFolder(tvi, di.Name);

				tvi.Items.Add(newTvi);
				// recurse
				this.PathToTree(p, newTvi, crumb + di.Name + @"\");
			}
		}


		/// <summary>
		/// Drops land on the selected node, not on the one under the pointer, or on the root when
		/// nothing is selected.
		/// </summary>
		private void treeTargetInstallation_Drop(object sender, DragEventArgs e)
		{
			TreeView tree = sender as TreeView;
			if (tree == null) return;
			TreeViewItem tvi = tree.SelectedItem as TreeViewItem;
			if (tvi == null) tvi = this.tviCalvevikTargetRoot;

			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
				this.InjectTreeOfFiles(tvi, paths);
			}
		}

		/// <summary>
		/// Turns dropped paths into tree nodes and package actions: a folder becomes a child node
		/// tagged with the parent's Tag, a backslash and its name, and its subfolders and then its
		/// files are fed back in; e.g. dropping folder "Cars" on a node tagged "\Data" yields
		/// "\Data\Cars", and a file "a.txt" inside becomes a placement to "\Data\Cars\a.txt".
		/// </summary>
		private void InjectTreeOfFiles(TreeViewItem tvi, string[] paths)
		{
			// recursive from the given path until all files are added to the tree structure

			foreach (string path in paths)
			{
				// is this a directory?
				if ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
				{
					// Reaching here means the attribute read succeeded; a path that no longer
					// exists makes GetAttributes throw, and nothing in this method catches it.
					DirectoryInfo di = new DirectoryInfo(path);

					// get the desired folder name
					TextBlock spacer = new TextBlock();
					TextBlock nameHolder = new TextBlock();
					DockPanel dp = null;
					dp = tvi.Header as DockPanel;
					spacer = dp.Children[0] as TextBlock;
					nameHolder = dp.Children[1] as TextBlock;

					// add subfolder to tree
					TextBlock spacerNew = new TextBlock();
					TextBlock nameHolderNew = new TextBlock();
					DockPanel dpNew = new DockPanel();
					TreeViewItem childFolderItem = new TreeViewItem();

					spacerNew.Text = spacer.Text;
					spacerNew.FontFamily = spacer.FontFamily;
					spacerNew.FontSize = spacer.FontSize;

					nameHolderNew.Text = di.Name;
					nameHolderNew.FontFamily = nameHolder.FontFamily;
					nameHolderNew.FontSize = nameHolder.FontSize;

					string currPath = tvi.Tag as string;
					childFolderItem.Tag = currPath + @"\" + di.Name;

					dpNew.Children.Add(spacerNew);
					dpNew.Children.Add(nameHolderNew);

					childFolderItem.Header = dpNew;
					tvi.Items.Add(childFolderItem);

					// recurse into subpaths and subfiles
					string[] subPaths = Directory.EnumerateDirectories(path).ToArray().Concat(Directory.EnumerateFiles(path).ToArray()).ToArray();
					// Subfolders come before files in the list, so nested nodes exist before their
					// files' actions are added.
					this.InjectTreeOfFiles(childFolderItem, subPaths);
				}
				else
				{
					// it's a file... 

					// is this a pdi file? if so, its textures become an action injecting them
					if (Path.GetFileName(path).ToUpper().EndsWith(".PDI"))
					{
						// A .pdi file, matched case-insensitively through ToUpper, is not stored
						// as a file: its textures are read through TexturePack and carried by a
						// stand-alone pack action whose destination is the pack's name under this
						// node.
						string destinationBase = (tvi.Tag as string) + @"\" + Path.GetFileName(path);
						TexturePack tp = new TexturePack(path);

						// collect the textures, so that ModPackage can use them as an insert action
						List<IFF> containerFormat = new List<IFF>();

						// which textures are in the pdi?
						foreach (KeyValuePair<string, IFF> kvp in tp.Textures)
						{
							// Each texture keeps its dictionary key as Name and the entry's Data;
							// nothing else from the entry is carried over.
							string name = kvp.Key;
							IFF value = kvp.Value;

							// copy the textures to a new iff just of container type direct
							IFF subIFF = new IFF()
							{
								Name = name,
								Data = value.Data,
							};

							containerFormat.Add(subIFF);
						}

						// hand these textures over to an action, so that they can be injected directly
						ModPack.ModAction action = new ModPack.ModAction()
						{
							Type = ModPack.ModAction.ActionType.InjectTexturesIntoStandAlonePack,
							DestinationFilePath = destinationBase,
							OwnerPackage = this.modPackage,
							Textures = containerFormat,
						};

						// inject into this.modPackage
						this.modPackage.Actions.Add(action);
					}
					else
					{
						// add a standard file placement action
						string currPath = tvi.Tag as string;
						// Any other file becomes a placement whose destination is this node's Tag,
						// a backslash and the file name.
						modPackage.Actions.AddFilePlacementAction(path, currPath + @"\" + Path.GetFileName(path));
					}
				}
			}
		}

		private void lstTargetFolderFiles_Drop(object sender, DragEventArgs e)
		{
			// The list shows the selected folder, so drops land there, as on the tree.
			TreeViewItem tvi = this.treeTargetInstallation.SelectedItem as TreeViewItem;
			if (tvi == null) tvi = this.tviCalvevikTargetRoot;

			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
				this.InjectTreeOfFiles(tvi, paths);
				// InjectTreeOfFiles changes only the tree and the actions, so the list is rebuilt
				// afterwards to show the new entries.
				this.ShowFileListFromActions(tvi);
			}
		}

		/// <summary>
		/// Rebuilds the file list for whichever node is now selected; a cleared selection leaves
		/// the list as it was.
		/// </summary>
		private void treeTargetInstallation_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			TreeView tree = sender as TreeView;
			if (tree == null) return;
			TreeViewItem treeViewItem = tree.SelectedItem as TreeViewItem;
			if (treeViewItem == null) return;

			this.ShowFileListFromActions(treeViewItem);
		}

		/// <summary>
		/// Fills the file list in two groups: a row for each child folder node, then a row for each
		/// file or stand-alone pack action whose destination directory equals the node's Tag; e.g.
		/// with Tag "\Data", "\Data\car.pdi" is listed and "\Data\Cars\a.txt" is not.
		/// </summary>
		private void ShowFileListFromActions(TreeViewItem treeViewItem)
		{
			this.lstTargetFolderFiles.Items.Clear();

			string crumb = treeViewItem.Tag as string;
			foreach (TreeViewItem child in treeViewItem.Items)
			{
				TextBlock spacer = new TextBlock();
				TextBlock nameHolder = new TextBlock();
				DockPanel dp = null;
				dp = child.Header as DockPanel;
				spacer = dp.Children[0] as TextBlock;
				nameHolder = dp.Children[1] as TextBlock;

				TextBlock symbolTextBlock = new TextBlock();
				TextBlock nameTextBlock = new TextBlock();
				DockPanel dpNew = new DockPanel();
				ListViewItem lvi = new ListViewItem();

				// Folder rows carry no Tag, so the file buttons and the texture pane ignore them;
				// the glyph takes the font of the tree's spacer.
				symbolTextBlock.Text = "\uED25";
				symbolTextBlock.FontFamily = spacer.FontFamily;
				symbolTextBlock.FontSize = spacer.FontSize;


				nameTextBlock.Text = nameHolder.Text;
				nameTextBlock.FontFamily = nameHolder.FontFamily;
				nameTextBlock.FontSize = nameHolder.FontSize;

				dpNew.Children.Add(symbolTextBlock);
				dpNew.Children.Add(nameTextBlock);

				lvi.Content = dpNew;

				this.lstTargetFolderFiles.Items.Add(lvi);
			}

			// latch the mod actions for files to the current folder
			foreach (ModPack.ModAction ma in this.modPackage.Actions)
			{
				if (ma.Type == ModPack.ModAction.ActionType.PlaceFile
					|| ma.Type == ModPack.ModAction.ActionType.ReplaceFile
					|| ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoStandAlonePack)
				{
					// Case-insensitive comparison against the selected node's Tag, as the tree
					// merges folders. A destination is listed only when its directory part equals
					// that Tag, including any leading backslash.
					if (!Path.GetDirectoryName(ma.DestinationFilePath).Equals(crumb, StringComparison.InvariantCultureIgnoreCase))
					{
						continue;
					}

					TextBlock spacer = new TextBlock();
					TextBlock nameHolder = new TextBlock();
					DockPanel dp = null;
					// The icon and text fonts of file rows come from the selected node's header,
					// not from its child folders.
					dp = treeViewItem.Header as DockPanel;
					spacer = dp.Children[0] as TextBlock;
					nameHolder = dp.Children[1] as TextBlock;

					TextBlock symbolTextBlock = new TextBlock();
					TextBlock nameTextBlock = new TextBlock();
					TextBlock sizeOfFile = new TextBlock();
					Grid dpNew = new Grid();
					ColumnDefinition cdef1 = new ColumnDefinition();
					ColumnDefinition cdef2 = new ColumnDefinition();
					ColumnDefinition cdef3 = new ColumnDefinition();
					dpNew.ColumnDefinitions.Add(cdef1);
					dpNew.ColumnDefinitions.Add(cdef2);
					dpNew.ColumnDefinitions.Add(cdef3);

					symbolTextBlock.Text = "\uE7C3";
					symbolTextBlock.FontFamily = spacer.FontFamily;
					symbolTextBlock.FontSize = spacer.FontSize;

					// Size is the sum of the texture byte lengths for a stand-alone pack, and the
					// action's Data length otherwise.
					int size = 0;
					if (ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoStandAlonePack)
					{
						foreach (IFF iff in ma.Textures)
						{
							size += iff.Data.Length;
						}
					}
					else
					{
						size = ma.Data.Length;
					}

					// Integer division rounds down to whole KiB: 1500 bytes shows "1 KiB" and 900
					// bytes "0 KiB".
					sizeOfFile.Text = string.Format("{0} KiB", size / 1024);
					sizeOfFile.HorizontalAlignment = HorizontalAlignment.Right;
					sizeOfFile.FontFamily = nameHolder.FontFamily;
					sizeOfFile.FontSize = nameHolder.FontSize;

					nameTextBlock.Text = Path.GetFileName(ma.DestinationFilePath);
					nameTextBlock.FontFamily = nameHolder.FontFamily;
					nameTextBlock.FontSize = nameHolder.FontSize;

					// The first two columns size to their content and the third keeps the default
					// star width, taking the rest of the row so the right-aligned size sits at its
					// far edge.
					cdef1.Width = GridLength.Auto;
					cdef2.Width = GridLength.Auto;

					dpNew.Children.Add(symbolTextBlock);
					dpNew.Children.Add(nameTextBlock);
					dpNew.Children.Add(sizeOfFile);

					Grid.SetColumn(symbolTextBlock, 0);
					Grid.SetColumn(nameTextBlock, 1);
					Grid.SetColumn(sizeOfFile, 2);

					ListViewItem lvi = new ListViewItem();
					lvi.Content = dpNew;
					// The Tag links the row to its action; the mark, remove and selection handlers
					// find the action through it.
					lvi.Tag = ma;
					if (ma.Type == ModPack.ModAction.ActionType.ReplaceFile)
					{
						// ReplaceFile rows are drawn blue, matching the colour
						// btnMarkAsReplacementFiles_MouseClick sets.
						lvi.Foreground = new SolidColorBrush(Colors.Blue);
					}
					// Of the types listed here, only InjectTexturesIntoStandAlonePack can reach this
					// point because the outer filter excludes the texture-list actions. An IFF-parts
					// item is drawn in OrangeRed.
					if (ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoStandAlonePack
						|| ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoHighColorPacks
						|| ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoPalettizedPacks
						)
					{
						lvi.Foreground = new SolidColorBrush(Colors.OrangeRed);
					}

					this.lstTargetFolderFiles.Items.Add(lvi);
				}
			}
		}

		/// <summary>
		/// Toggles the selected row between PlaceFile and ReplaceFile, changing the action in place
		/// and recolouring the row; rows of other types, texture packs and folders included, are
		/// left alone.
		/// </summary>
		private void btnMarkAsReplacementFiles_MouseClick(object sender, EventArgs e)
		{
			ListView lst = this.lstTargetFolderFiles;
			if (lst == null) return;
			ListViewItem item = lst.SelectedItem as ListViewItem;
			if (item == null) return;
			ModPack.ModAction action = item.Tag as ModPack.ModAction;
			if(action == null) return;
			if(action.Type == ModPack.ModAction.ActionType.PlaceFile)
			{
				action.Type = ModPack.ModAction.ActionType.ReplaceFile;
				item.Foreground = new SolidColorBrush(Colors.Blue);
			}
			else if(action.Type == ModPack.ModAction.ActionType.ReplaceFile)
			{
				action.Type = ModPack.ModAction.ActionType.PlaceFile;
				// Going back to PlaceFile sets black explicitly rather than clearing the brush.
				item.Foreground = new SolidColorBrush(Colors.Black);
			}
		}

		private void lstTargetFolderFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The pane is emptied first, so any selection that is not a stand-alone pack action
			// leaves it blank.
			this.lstStandAloneTextures.Items.Clear();
			this.lstStandAloneTextures.Refresh();
			if (!(sender is ListView)) return;
			ListViewItem myItem = this.lstTargetFolderFiles.SelectedItem as ListViewItem;
			if (myItem == null) return;
			ModPack.ModAction myAction = myItem.Tag as ModPack.ModAction;
			if (myAction == null) return;
			if (myAction.Type != ModPack.ModAction.ActionType.InjectTexturesIntoStandAlonePack) return;

			// Rows are added first and the pane refreshed, then each row is parsed and given its
			// image in a second pass.
			foreach (IFF iff in myAction.Textures)
			{
				ListViewItem iffAsLVI = GetListViewItemFromTexture(iff.Name, iff.Data);
				this.lstStandAloneTextures.Items.Add(iffAsLVI);
			}

			// update pane
			this.lstStandAloneTextures.Refresh();

			foreach (ListViewItem item in this.lstStandAloneTextures.Items)
			{
				// continue loading images
				TextureListViewItemContinueImageLoad(item);
				this.lstStandAloneTextures.Refresh();
			}
		}

		/// <summary>
		/// Dropped .iff files are appended to the package's high-colour injection action, which is
		/// created and added on the first drop when none exists; with several such actions, the
		/// last one in the list receives them.
		/// </summary>
		private void lstHighColorTextures_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				ModPack.ModAction myAction = null;

				foreach (ModPack.ModAction ma in this.modPackage.Actions)
				{
					if (ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoHighColorPacks)
					{
						myAction = ma;
					}
				}

				if (myAction == null)
				{
					myAction = new ModPack.ModAction();
					myAction.Type = ModPack.ModAction.ActionType.InjectTexturesIntoHighColorPacks;
					this.modPackage.Actions.Add(myAction);
				}

				// add the dropped files to the action of the modpack
				string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);

				// Only names ending in .iff, in any case, are taken; other files in the same drop
				// are skipped.
				foreach (string filename in filenames)
				{
					if (Path.GetFileName(filename).ToUpper().EndsWith(".IFF"))
					{
						string iffName = Path.GetFileName(filename);
						byte[] iffData = File.ReadAllBytes(filename);

						new IFF(iffName, iffData, true);

						// copy the textures to a new iff just of container type direct
						IFF subIFF = new IFF()
						{
							Name = iffName,
							Data = iffData,
						};

						// The texture is recorded in the action and shown as a row built from the
						// same name and bytes.
						myAction.Textures.Add(subIFF);
						ListViewItem newItem = GetListViewItemFromTexture(iffName, iffData);
						this.lstHighColorTextures.Items.Add(newItem);
					}
				}

				this.lstHighColorTextures.Refresh();

				// The image pass walks the whole list, so textures from earlier drops are parsed
				// and loaded again.
				foreach (ListViewItem item in this.lstHighColorTextures.Items)
				{
					// continue loading images
					TextureListViewItemContinueImageLoad(item);
					this.lstHighColorTextures.Refresh();
				}
			}
		}
		/// <summary>
		/// Second step of a texture row: it needs the Content and Tag set by
		/// GetListViewItemFromTexture, parses the IFF kept in the Tag and hands it to the row's
		/// view to draw its image.
		/// </summary>
		private static void TextureListViewItemContinueImageLoad(ListViewItem lvi)
		{
			TextureListViewItem textureListViewItem = lvi.Content as TextureListViewItem;
			IFF iff = lvi.Tag as IFF;
			iff.Parse(false);
			textureListViewItem.LoadImage(iff);
		}
		/// <summary>
		/// Same flow as lstHighColorTextures_Drop, but for the palettized injection action and
		/// list.
		/// </summary>
		private void lstPalettizedTextures_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				ModPack.ModAction myAction = null;
				foreach (ModPack.ModAction ma in this.modPackage.Actions)
				{
					if (ma.Type == ModPack.ModAction.ActionType.InjectTexturesIntoPalettizedPacks)
					{
						myAction = ma;
					}
				}

				if (myAction == null)
				{
					myAction = new ModPack.ModAction();
					myAction.Type = ModPack.ModAction.ActionType.InjectTexturesIntoPalettizedPacks;
					this.modPackage.Actions.Add(myAction);
				}

				string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);

				foreach (string filename in filenames)
				{
					if (Path.GetFileName(filename).ToUpper().EndsWith(".IFF"))
					{
						string iffName = Path.GetFileName(filename);
						byte[] iffData = File.ReadAllBytes(filename);

						new IFF(iffName, iffData, true);

						// copy the textures to a new iff just of container type direct
						IFF subIFF = new IFF()
						{
							Name = iffName,
							Data = iffData,
						};

						myAction.Textures.Add(subIFF);
						ListViewItem newItem = GetListViewItemFromTexture(iffName, iffData);
						this.lstPalettizedTextures.Items.Add(newItem);
					}
				}

				this.lstPalettizedTextures.Refresh();

				foreach (ListViewItem item in this.lstPalettizedTextures.Items)
				{
					// continue loading images
					TextureListViewItemContinueImageLoad(item);
					this.lstPalettizedTextures.Refresh();
				}
			}
		}

		/// <summary>
		/// First step of a texture row: wraps the bytes in an IFF and a TextureListViewItem, fixes
		/// the row width at 96 and keeps the IFF in the Tag, where
		/// TextureListViewItemContinueImageLoad later parses it.
		/// </summary>
		private static ListViewItem GetListViewItemFromTexture(string textureName, byte[] textureData)
		{
			// construct texture for transport and return it as one listviewitem
			IFF iff = new IFF(textureName, textureData, true);
			TextureListViewItem myItem = new TextureListViewItem(iff, true);
			return new ListViewItem() { Content = myItem, Width = 96, Tag = iff };
		}


		/// <summary>
		/// Reverses the switch in the ModPackage setter; text outside the six known names leaves
		/// Type unchanged, as does a missing package.
		/// </summary>
		private void txtModType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			string selection = ((sender as ComboBox).SelectedItem as ComboBoxItem).Content as string;
			if (selection == null) return;
			if (this.modPackage == null) return;

			if (selection.Equals("Car"))
				this.modPackage.Type = ModPack.ModType.Car;
			else if (selection.Equals("Track"))
				this.modPackage.Type = ModPack.ModType.Track;
			else if (selection.Equals("Horn"))
				this.modPackage.Type = ModPack.ModType.Horn;
			else if (selection.Equals("Profile"))
				this.modPackage.Type = ModPack.ModType.Profile;
			else if (selection.Equals("Bookmark"))
				this.modPackage.Type = ModPack.ModType.Bookmark;
			else if (selection.Equals("Other"))
				this.modPackage.Type = ModPack.ModType.Other;
		}

		/// <summary>
		/// Picks a .jpg thumbnail, stores its bytes in ThumbnailData and redraws the preview from
		/// Thumbnail; cancelling changes nothing.
		/// </summary>
		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog() { Filter = "Image files (*.jpg)|*.jpg" };
			bool? result = dlg.ShowDialog();

			if (result == true)
			{
				this.ModPackage.ThumbnailData = File.ReadAllBytes(dlg.FileName);
				this.imgModImage.Source = App.GetImageStream(this.ModPackage.Thumbnail);
			}
		}

		/// <summary>
		/// Removes the selected file's action from the package and its row from the list; folder
		/// rows have no action in their Tag and are ignored.
		/// </summary>
		private void btnRemoveFiles_MouseClick(object sender, EventArgs e)
		{
			ListView lst = this.lstTargetFolderFiles;
			if (lst == null) return;
			ListViewItem item = lst.SelectedItem as ListViewItem;
			if (item == null) return;
			ModPack.ModAction action = item.Tag as ModPack.ModAction;
			if (action == null) return;

			this.modPackage.Actions.Remove(action);
			lst.Items.Remove(item);
		}

		private void btnAddFiles_MouseClick(object sender, EventArgs e)
		{
			App.ShowNotImplementedYet();
		}

		private void btnModdingTracksTex1Remove_MouseClick(object sender, EventArgs e)
		{
			App.ShowNotImplementedYet();
		}

		private void btnModdingTracksTex1Insert_MouseClick(object sender, EventArgs e)
		{
			App.ShowNotImplementedYet();
		}

		private void btnModdingAllTex1Insert_MouseClick(object sender, EventArgs e)
		{
			App.ShowNotImplementedYet();
		}

		private void btnModdingAllTex1Remove_MouseClick(object sender, EventArgs e)
		{
			App.ShowNotImplementedYet();
		}

		private void btnModdingAllTex2Insert_MouseClick(object sender, EventArgs e)
		{
			App.ShowNotImplementedYet();
		}

		private void btnModdingAllTex2Remove_MouseClick(object sender, EventArgs e)
		{
			App.ShowNotImplementedYet();
		}
		#endregion

	}
}
