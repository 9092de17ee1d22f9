/*
 * Shows the asset library cart as a WPF page built entirely in code, with a header holding a back
 * button and summary, a scrolling area with error, empty and item cards, and a footer with status
 * text and a clear button. The view listens to the view model's PropertyChanged events and routes
 * each property name to a narrow refresh: a full row rebuild, a state refresh, an error refresh or
 * a status update. Subscription follows the control's lifetime: it is made at construction and on
 * Loaded and dropped on Unloaded and Dispose. Per-row buttons are kept in a side list so
 * enablement can be updated without recreating rows.
 */
using InRef.Controls;
using InRef.Models.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
namespace InRef.Windows;
/// <summary>
/// The constructor ends by subscribing, rendering and refreshing so the page is correct even before
/// Loaded fires. The Reset and Clear buttons share one click handler, so both call ClearCart on the
/// view model.
/// </summary>
internal sealed class LocalAssetCartView : UserControl, IDisposable{private readonly LocalAssetLibraryViewModel _viewModel;private readonly ItemsControl _rows;private readonly List<CartRow> _itemRows;private readonly EditorButton _backButton;private readonly EditorButton _clearButton;private readonly EditorButton _resetButton;private readonly TextBlock _summary;private readonly TextBlock _error;private readonly TextBlock _status;private readonly Border _errorState;private readonly Border _emptyState;private bool _subscribed;private bool _disposed;internal LocalAssetCartView(LocalAssetLibraryViewModel viewModel){_rows=new ItemsControl{HorizontalContentAlignment=HorizontalAlignment.Stretch};_itemRows=new List<CartRow>();_summary=new TextBlock{VerticalAlignment=VerticalAlignment.Center,FontSize=11};_error=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=11};_status=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=11,Visibility=Visibility.Collapsed};_viewModel=viewModel;DataContext=viewModel;HorizontalContentAlignment=HorizontalAlignment.Stretch;VerticalContentAlignment=VerticalAlignment.Stretch;SetResourceReference(BackgroundProperty,"Brush.PanelBg");SetResourceReference(ForegroundProperty,"Brush.Text");AutomationProperties.SetAutomationId(this,"AssetLibrary.CartPage");Grid root=new Grid{Margin=new Thickness(12)};root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});StackPanel header=new StackPanel{Margin=new Thickness(0,0,0,12)};_backButton=CreateButton("Back to Vault","AssetLibrary.Cart.Back");_backButton.HorizontalAlignment=HorizontalAlignment.Left;_backButton.Margin=new Thickness(0,0,0,12);_backButton.Click+=(_,e)=>{BackRequested?.Invoke(this,EventArgs.Empty);e.Handled=true;};header.Children.Add(_backButton);DockPanel titleRow=new DockPanel();_summary.SetResourceReference(TextBlock.ForegroundProperty,"Brush.TextMuted");_summary.Margin=new Thickness(8,0,0,0);AutomationProperties.SetAutomationId(_summary,"AssetLibrary.CartSummary");DockPanel.SetDock(_summary,Dock.Right);titleRow.Children.Add(_summary);titleRow.Children.Add(new TextBlock{Text="Your cart",FontSize=20,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});header.Children.Add(titleRow);root.Children.Add(header);StackPanel content=new StackPanel();StackPanel errorContent=new StackPanel();_error.SetResourceReference(TextBlock.ForegroundProperty,"Brush.TextMuted");AutomationProperties.SetAutomationId(_error,"AssetLibrary.Cart.Error");errorContent.Children.Add(_error);_resetButton=CreateButton("Reset cart","AssetLibrary.Cart.Reset");_resetButton.HorizontalAlignment=HorizontalAlignment.Left;_resetButton.Margin=new Thickness(0,8,0,0);_resetButton.Click+=OnClearCartClick;errorContent.Children.Add(_resetButton);_errorState=CreateCard(errorContent);AutomationProperties.SetAutomationId(_errorState,"AssetLibrary.Cart.ErrorState");content.Children.Add(_errorState);_emptyState=CreateCard(new TextBlock{Text="Your cart is empty",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center});_emptyState.MinHeight=112;AutomationProperties.SetAutomationId(_emptyState,"AssetLibrary.Cart.Empty");content.Children.Add(_emptyState);AutomationProperties.SetAutomationId(_rows,"AssetLibrary.CartItems");content.Children.Add(_rows);ScrollViewer picker=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Padding=new Thickness(0,0,2,0)};Grid.SetRow(picker,1);root.Children.Add(picker);StackPanel footer=new StackPanel();_status.SetResourceReference(TextBlock.ForegroundProperty,"Brush.TextMuted");AutomationProperties.SetAutomationId(_status,"AssetLibrary.Cart.Status");footer.Children.Add(_status);_clearButton=CreateButton("Clear cart","AssetLibrary.Cart.Clear");_clearButton.HorizontalAlignment=HorizontalAlignment.Left;_clearButton.Margin=new Thickness(0,10,0,0);_clearButton.Click+=OnClearCartClick;footer.Children.Add(_clearButton);Grid.SetRow(footer,2);root.Children.Add(footer);Content=root;Loaded+=OnLoaded;Unloaded+=OnUnloaded;Subscribe();RenderItems();RefreshState();}
internal event EventHandler? BackRequested;
/// <summary>
/// Focus can fail when the button is not yet in a loaded, visible tree. In that case the call is
/// retried once at Loaded dispatcher priority, and only if the view is still undisposed and visible
/// by then.
/// </summary>
internal void FocusBackButton(){if(_backButton.Focus())return;Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(()=>{if(!_disposed&&IsVisible)_backButton.Focus();}));}
/// <summary>
/// Clearing BackRequested drops every external subscriber. Together with the _disposed checks in
/// the handlers, this makes later clicks and queued callbacks no-ops.
/// </summary>
public void Dispose(){if(_disposed)return;_disposed=true;Unsubscribe();Loaded-=OnLoaded;Unloaded-=OnUnloaded;BackRequested=null;}
/// <summary>
/// Unloaded dropped the subscription, so any changes made while detached were missed; rendering and
/// refreshing again brings the page up to date.
/// </summary>
private void OnLoaded(object sender,RoutedEventArgs e){if(_disposed)return;Subscribe();RenderItems();RefreshState();}
private void OnUnloaded(object sender,RoutedEventArgs e)=>Unsubscribe();
/// <summary>
/// The _subscribed flag keeps repeated Loaded events, or the constructor followed by Loaded, from
/// attaching the handler twice.
/// </summary>
private void Subscribe(){if(_subscribed||_disposed)return;_viewModel.PropertyChanged+=OnViewModelChanged;_subscribed=true;}
private void Unsubscribe(){if(!_subscribed)return;_viewModel.PropertyChanged-=OnViewModelChanged;_subscribed=false;}
/// <summary>
/// A null or empty property name means every property may have changed, so it is handled like a
/// CartCount change with a full rebuild. IsBusy, IsInserting, CanModifyCart and DetailEntries only
/// affect enablement, so they take the cheaper RefreshState. Status text is blanked while a cart
/// error exists so the error card is the only message shown.
/// </summary>
private void OnViewModelChanged(object? sender,PropertyChangedEventArgs e){if(_disposed)return;if(string.IsNullOrEmpty(e.PropertyName)||e.PropertyName=="CartCount"){RenderItems();RefreshState();return;}if(e.PropertyName is"IsBusy"or"IsInserting"or"CanModifyCart"or"DetailEntries")RefreshState();else if(e.PropertyName is"CartError"or"CanResetCartStorage")RefreshError();else if(e.PropertyName=="StatusText"){_status.Text=_viewModel.HasCartError?string.Empty:_viewModel.StatusText;_status.Visibility=string.IsNullOrWhiteSpace(_status.Text)?Visibility.Collapsed:Visibility.Visible;_status.Margin=_status.Visibility==Visibility.Visible?new Thickness(0,10,0,0):new Thickness(0);}}
private void OnClearCartClick(object sender,RoutedEventArgs e){if(!_disposed)_viewModel.ClearCart();e.Handled=true;}
/// <summary>
/// Rows are rebuilt only when the item sequence differs from the items already rendered, compared
/// position by position with ==. For example, three unchanged items in the same order return early
/// and keep their existing buttons. If one of three items is removed, the counts differ (2 vs 3)
/// and every row is recreated. _itemRows must be cleared before the rebuild because CreateItem
/// appends to it, which keeps its order aligned with _rows.
/// </summary>
private void RenderItems(){ReadOnlyObservableCollection<LocalAssetCartItem> items=_viewModel.CartItems;bool unchanged=items.Count==_itemRows.Count;for(int i=0;unchanged&&i<items.Count;i++)unchanged=_itemRows[i].Item==items[i];if(unchanged)return;_rows.Items.Clear();_itemRows.Clear();foreach(LocalAssetCartItem item in items)_rows.Items.Add(CreateItem(item));}
/// <summary>
/// The unavailable note is derived from the Checkout button's IsEnabled just assigned, so that
/// assignment must come first. It ends with RefreshError, so any caller of this method also updates
/// the error card.
/// </summary>
private void RefreshState(){_summary.Text=_viewModel.CartSummaryLabel;_emptyState.Visibility=_viewModel.HasCartItems?Visibility.Collapsed:Visibility.Visible;_rows.Visibility=_viewModel.HasCartItems?Visibility.Visible:Visibility.Collapsed;_clearButton.Visibility=_viewModel.HasCartItems?Visibility.Visible:Visibility.Collapsed;_clearButton.IsEnabled=_viewModel.CanModifyCart;foreach(CartRow row in _itemRows){row.Checkout.IsEnabled=_viewModel.CanCheckoutCartItem(row.Item);row.Remove.IsEnabled=_viewModel.CanModifyCart;row.Unavailable.Visibility=row.Checkout.IsEnabled?Visibility.Collapsed:Visibility.Visible;}RefreshError();}
/// <summary>
/// Whenever HasCartError is true, the status line is hidden here as well as in the StatusText
/// branch, so it stays hidden regardless of which property change arrives first.
/// </summary>
private void RefreshError(){_error.Text=_viewModel.CartError;_errorState.Visibility=_viewModel.HasCartError?Visibility.Visible:Visibility.Collapsed;_resetButton.IsEnabled=_viewModel.CanResetCartStorage;if(_viewModel.HasCartError){_status.Text=string.Empty;_status.Visibility=Visibility.Collapsed;}}
/// <summary>
/// Each card's buttons capture their own item, so clicks act on that item even after the cart
/// changes. The checkout handler marks the event handled before awaiting, because a routed event
/// stops routing once the handler yields. The new CartRow is registered here, so calling this
/// method outside RenderItems would leave _itemRows out of step with the displayed rows.
/// </summary>
private FrameworkElement CreateItem(LocalAssetCartItem item){StackPanel content=new StackPanel{Children={new TextBlock{Text=item.Title,FontSize=14,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap}}};TextBlock bundle=new TextBlock{Text=item.OfferSnapshotLabel,FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)};bundle.SetResourceReference(TextBlock.ForegroundProperty,"Brush.TextMuted");content.Children.Add(bundle);WrapPanel actions=new WrapPanel{Margin=new Thickness(0,0,0,-4)};EditorButton checkout=CreateButton("Checkout","AssetLibrary.Cart.Checkout."+item.AssetId);checkout.Margin=new Thickness(0,0,8,4);checkout.Click+=async(_,e)=>{e.Handled=true;if(_disposed)return;await _viewModel.CheckoutCartItemAsync(item);};actions.Children.Add(checkout);EditorButton remove=CreateButton("Remove","AssetLibrary.Cart.Remove");remove.Margin=new Thickness(0,0,0,4);remove.Click+=(_,e)=>{if(!_disposed)_viewModel.RemoveCartItem(item);e.Handled=true;};actions.Children.Add(remove);content.Children.Add(actions);TextBlock unavailable=new TextBlock{Text="Checkout is not currently available for this item.",FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};unavailable.SetResourceReference(TextBlock.ForegroundProperty,"Brush.TextMuted");content.Children.Add(unavailable);_itemRows.Add(new CartRow(item,checkout,remove,unavailable));FrameworkElement card=CreateCard(content);card.DataContext=item;return card;}
private static EditorButton CreateButton(string label,string automationId){EditorButton button=new EditorButton{Content=label,Padding=new Thickness(10,5,10,5)};AutomationProperties.SetAutomationId(button,automationId);return button;}
/// <summary>
/// Brushes and corner radius are resource references rather than fixed values, so cards follow
/// theme resource changes at runtime.
/// </summary>
private static Border CreateCard(UIElement content){Border card=new Border{Child=content,Padding=new Thickness(10),Margin=new Thickness(0,0,0,8),BorderThickness=new Thickness(1),HorizontalAlignment=HorizontalAlignment.Stretch};card.SetResourceReference(Border.BackgroundProperty,"Brush.PanelBg2");card.SetResourceReference(Border.BorderBrushProperty,"Brush.BorderSoft");card.SetResourceReference(Border.CornerRadiusProperty,"Token.CornerRadius.Control");return card;}
/// <summary>
/// Pairs a cart item with the controls RefreshState must update for it, avoiding a search through
/// the visual tree.
/// </summary>
private sealed record CartRow(LocalAssetCartItem Item,EditorButton Checkout,EditorButton Remove,TextBlock Unavailable);
}
