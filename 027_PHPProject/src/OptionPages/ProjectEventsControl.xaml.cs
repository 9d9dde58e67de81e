/*
 * Shows a project's event bindings as WPF groups, one per event, each listing the actions bound to
 * it, and lets the user add, edit, enable, disable or delete them. UpdateProject obtains the
 * controller for a project, and UpdateEvents rebuilds the whole model from the controller's
 * Events, Bindings and Actions. It then subscribes to BindingsChanged, so a change the controller
 * reports rebuilds the list again. Edits go back through the controller: Bindings.Add for new
 * actions, ReplaceBinding for edits and enable toggles, and RemoveBindings for deletes.
 */
namespace PHP.Project.OptionPages
{
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.ProjectEvents;
    using Renvilia.VisualStudio.ProjectEvents.UI;
    using Renvilia.VisualStudio.Shell;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Action = System.Action;

    public partial class ProjectEventsControl : UserControl
    {
        /// <summary>
        /// Controller whose bindings are shown; it stays null until UpdateProject supplies one, and
        /// the click handlers route their changes through it.
        /// </summary>
        IProjectEventsController _eventsController = null;
        
        /// <summary>
        /// Holds ProjectEventsController related services.
        /// </summary>
        IProjectEventsControllerProvider ProjectEventsControllerProvider => Services.ComponentModel.GetService<IProjectEventsControllerProvider>();

        public ProjectEventsControl()
        {
            InitializeComponent();
        }

        public void UpdateProject(IProject project)
        {
            // The model is rebuilt only when the project maps to a different controller than the
            // current one, so selecting the same project again keeps the existing model and
            // subscription.
            if (ProjectEventsControllerProvider.GetOrCreate(project) != _eventsController)
            {
                UpdateEvents(ProjectEventsControllerProvider.GetOrCreate(project));
            }
        }

        /// <summary>
        /// Rebuilds the view model from scratch for the given controller; passing null drops the
        /// old subscription and shows an empty list.
        /// </summary>
        void UpdateEvents(IProjectEventsController controller)
        {
            // This is also reached from BindingsChanged with the same controller, so unsubscribing
            // before resubscribing keeps a single handler attached instead of adding another on
            // every rebuild.
            if (_eventsController != null)
            {
                _eventsController.BindingsChanged -= EventsController_BindingsChanged;
            }

            _eventsController = controller;

            // create model
            var events = new List<EventGroupModel>();

            if (controller != null)
            {
                foreach (var @event in controller.Events)
                {
                    var actions = new ObservableCollection<ActionBindingModel>();
                    // Bindings join an event by identifier, ignoring case, so EventId "build"
                    // matches event "Build"; within a group they keep the order of
                    // controller.Bindings.
                    foreach (var binding in controller.Bindings)
                    {
                        if (string.Equals(binding.EventId, @event.Identifier, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Action is null when no action has the binding's ActionId; the model
                            // accepts that, and ActionText then falls back to null.
                            var action = controller.Actions.FirstOrDefault(x => string.Equals(x.Identifier, binding.ActionId, StringComparison.InvariantCultureIgnoreCase));
                            var model = new ActionBindingModel(controller, binding, @event, action);

                            model.PropertyChanged += Binding_PropertyChanged;

                            actions.Add(model);
                        }
                    }
                    // The lambda captures the foreach variable, which is fresh per iteration, so
                    // each collection reports its own event.
                    actions.CollectionChanged += (sender, e) => this.ActionsList_Changed(@event, (IList<ActionBindingModel>)sender);

                    events.Add(new EventGroupModel(@event, actions));
                }

                // Subscribed only after the model is built; each BindingsChanged discards all
                // models and builds new ones.
                controller.BindingsChanged += EventsController_BindingsChanged;
            }

            // The assignment is queued on the control's dispatcher, so it runs on the UI thread
            // even when a rebuild is triggered from another thread.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.EventsBox.ItemsSource = events;
            }));
        }

        private void Binding_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var model = (ActionBindingModel)sender;
        }

        /// <summary>
        /// The sender must be the controller itself, since it becomes the controller for the
        /// rebuild.
        /// </summary>
        void EventsController_BindingsChanged(object sender, EventArgs e)
        {
            UpdateEvents((IProjectEventsController)sender);
        }

        void ActionsList_Changed(IProjectEvent @event, IList<ActionBindingModel> bindings)
        {
        }

        public void Apply()
        {
        }

        void AddAction_Click(object sender, RoutedEventArgs e)
        {
            // Marking the routed event handled stops it from bubbling to parent elements.
            e.Handled = true;

            if (_eventsController == null)
                return;    // N/A 

            var source = e.Source as FrameworkContentElement;
            // The clicked element's DataContext supplies the event group that a chosen action will
            // be bound to.
            var eventModel = source?.DataContext as EventGroupModel;
            var menu = new ContextMenu
            {
                PlacementTarget = e.Source as UIElement,
                DataContext = eventModel,
            };

            // One menu item per available action, labelled by DisplayName; an icon is shown only
            // for actions that implement IProjectEventUI and return one.
            foreach (var action in _eventsController.Actions)
            {
                var item = new MenuItem
                {
                    Header = action.DisplayName,
                };

                if (action is IProjectEventUI ui)
                {
                    var icon = ui.Icon;
                    if (icon != null)
                    {
                        item.Icon = new Image { Source = icon };
                    }
                }

                // action
                item.Click += (_s, _e) =>
                {
                    // The new binding starts with null parameters; the dialog collects them from
                    // the user.
                    var newbinding = new ProjectActionBinding(eventModel.Event.Identifier, action.Identifier, null);

                    // ask for end-user parameters
                    if (new ProjectEventDialog(newbinding, eventModel.Event, action, "New Action").ShowModal() == true)
                    {
                        // The binding is added to both the visible group and the controller only
                        // when the dialog returns true; cancelling leaves both unchanged.
                        eventModel.Actions.Add(new ActionBindingModel(this._eventsController, newbinding, eventModel.Event, action));
                        this._eventsController.Bindings.Add(newbinding);
                    }
                };

                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        void Edit(ActionBindingModel model)
        {
            // A new binding built from the current event, action and parameters goes to the
            // dialog, and it reaches the controller through ReplaceBinding only when the user
            // confirms.
            var newbinding = new ProjectActionBinding(model.Binding.EventId, model.Binding.ActionId, model.Binding.Parameters);

            // ask for end-user parameters
            if (new ProjectEventDialog(newbinding, model.Event, model.Action, "Edit Action").ShowModal() == true)
            {
                // apply changes to the model
                _eventsController.ReplaceBinding(model.Binding, newbinding);
            }
        }

        void Edit_Click(object sender, RoutedEventArgs e)
        {
            // The click source's DataContext must be an ActionBindingModel, or the cast throws.
            ActionBindingModel model = (ActionBindingModel)((FrameworkContentElement)e.Source).DataContext;
            Edit(model);
        }

        void Action_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The double-click source is a FrameworkElement, not a FrameworkContentElement, hence
            // the different cast from the menu handlers.
            ActionBindingModel model = (ActionBindingModel)((FrameworkElement)e.Source).DataContext;
            Edit(model);
        }

        void Delete_Click(object sender, RoutedEventArgs e)
        {
            ActionBindingModel model = (ActionBindingModel)((FrameworkContentElement)e.Source).DataContext;

            if (System.Windows.MessageBox.Show("Delete the action?", model.ActionText, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The object casts force reference comparison, so only this exact binding instance
                // is removed, not another with equal fields.
                _eventsController.RemoveBindings(null, null, b => ((object)b == (object)model.Binding));
            }
        }

        private class EventGroupModel : INotifyPropertyChanged
        {
            public IProjectEvent Event { get; }

            public string DisplayText => Event.DisplayName;

            public IList<ActionBindingModel> Actions { get; }

            public EventGroupModel(IProjectEvent @event, IList<ActionBindingModel> bindings)
            {
                this.Event = @event ?? throw new ArgumentNullException(nameof(@event));
                // A null list becomes an empty observable collection, so Actions is never null.
                this.Actions = bindings ?? new ObservableCollection<ActionBindingModel>();
            }

            void FirePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            public event PropertyChangedEventHandler PropertyChanged;
        }

        private class ActionBindingModel : INotifyPropertyChanged
        {
            IProjectEventsController Controller { get; }

            public ProjectActionBinding Binding { get; private set; }

            public IProjectEvent Event { get; }

            public IProjectAction Action { get; set; }

            /// <summary>
            /// With an action lacking IProjectEventUI, the text is its DisplayName; with no action
            /// at all, it is null.
            /// </summary>
            public string ActionText => (Action as IProjectEventUI)?.GetDisplayText(Binding) ?? Action?.DisplayName;

            public string EventText => Event.DisplayName;

            public string WhenText => (Event as IProjectEventUI)?.GetDisplayText(Binding) ?? Event.DisplayName;

            public bool IsEnabled
            {
                get { return Binding.Enabled; }
                set
                {
                    // Only a real change raises PropertyChanged, and with it the constructor's
                    // ReplaceBinding call; setting the same value does nothing.
                    if (Binding.Enabled != value)
                    {
                        Binding.Enabled = value;
                        FirePropertyChanged(nameof(IsEnabled));
                    }
                }
            }

            void FirePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            public event PropertyChangedEventHandler PropertyChanged;

            public ActionBindingModel(IProjectEventsController controller, ProjectActionBinding binding, IProjectEvent @event, IProjectAction action)
            {
                this.Controller = controller;
                this.Binding = binding ?? throw new ArgumentNullException(nameof(binding));
                this.Event = @event ?? throw new ArgumentNullException(nameof(@event));
                this.Action = action;

                // Any property change makes the controller replace the binding with itself, so
                // changes such as Enabled, made in place, reach the controller.
                this.PropertyChanged += (_, p) =>
                {
                    // on model property change
                    // save changes to directly Binding
                    this.Controller.ReplaceBinding(Binding, Binding);
                };
            }
        }
    }
}
