/*
 * Declares the contract for interactive board tools: activation, mouse, keyboard and render hooks,
 * each receiving a BoardToolContext. That context bundles the canvas, the main and board view
 * models, and two callbacks. BoardToolBase supplies no-op defaults, so a tool overrides only the
 * hooks it needs.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Tools
{
    public interface IBoardTool
    {
        BoardToolId Id { get; }
        string DisplayName { get; }
        bool IsActive { get; }

        void Activate(BoardToolContext context);
        void Deactivate(BoardToolContext context);

        /// <summary>
        /// Input handlers return a bool; BoardToolBase returns false from every one of them.
        /// </summary>
        bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e);
        bool OnMouseMove(BoardToolContext context, MouseEventArgs e);
        bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e);
        bool OnKeyDown(BoardToolContext context, KeyEventArgs e);
        bool OnKeyUp(BoardToolContext context, KeyEventArgs e);

        void OnRender(BoardToolContext context, DrawingContext drawingContext);
    }

    public abstract class BoardToolBase : IBoardTool
    {
        protected BoardToolBase(BoardToolId id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        public BoardToolId Id { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Changes only in the base Activate and Deactivate, so an override must call the base
        /// method to keep it accurate.
        /// </summary>
        public bool IsActive { get; private set; }

        public virtual void Activate(BoardToolContext context)
        {
            IsActive = true;
        }

        public virtual void Deactivate(BoardToolContext context)
        {
            IsActive = false;
        }

        public virtual bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
        {
            return false;
        }

        public virtual bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
        {
            return false;
        }

        public virtual bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e)
        {
            return false;
        }

        public virtual bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
        {
            return false;
        }

        public virtual bool OnKeyUp(BoardToolContext context, KeyEventArgs e)
        {
            return false;
        }

        public virtual void OnRender(BoardToolContext context, DrawingContext drawingContext)
        {
        }
    }

    public sealed class BoardToolContext
    {
        public BoardToolContext(
            BoardCanvas canvas,
            MainViewModel viewModel,
            Action requestInvalidate,
            Action refreshInteractionStatus)
        {
            // Every argument is required; a null one throws ArgumentNullException, so these
            // properties are never null after construction.
            Canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            RequestInvalidate = requestInvalidate ?? throw new ArgumentNullException(nameof(requestInvalidate));
            RefreshInteractionStatus = refreshInteractionStatus ?? throw new ArgumentNullException(nameof(refreshInteractionStatus));
        }

        public BoardCanvas Canvas { get; }

        public MainViewModel ViewModel { get; }

        /// <summary>
        /// Read from ViewModel on every access, so it follows whatever board the view model
        /// currently exposes.
        /// </summary>
        public BoardViewModel Board => ViewModel.Board;

        public Action RequestInvalidate { get; }

        public Action RefreshInteractionStatus { get; }
    }
}
