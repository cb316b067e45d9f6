using System;
using System.Windows.Controls;

namespace Ralmelix.ViewModels.Utils
{
    /// <summary>
    /// Builds a control with its parameterless constructor and sets DataContext. The overloads
    /// differ only in how the view model is obtained.
    /// </summary>
    public static class ViewInstantiation
    {
        /// <summary>
        /// Constructs a Control (UserControl presumably) containing a DataContext of the provided dataContext argument.
        /// </summary>
        public static Control MkView<TControl, TDataContext>(TDataContext dataContext)
            where TControl : Control, new()
            where TDataContext : class
        {
            TControl uc = new TControl();
            uc.DataContext = dataContext;
            return uc;
        }


        /// <summary>
        /// DataContext of the Control will be constrcuted but how this is done is up to the dataContextInit delegate.
        /// </summary>
        public static Control MkView<TControl, TDataContext>(Action<TDataContext> dataContextInit)
            where TControl : Control, new()
            where TDataContext : new()
        {
            // The view model is created and initialised before the control, then handed on through
            // the Func overload.
            TDataContext vm = new TDataContext();
            dataContextInit(vm);

            return MkView<TControl, TDataContext>(() => vm);
        }


        /// <summary>
        /// Other than View being a Control, DataContext will be constructed using default ctor..
        /// </summary>
        public static Control MkView<TControl, TDataContext>()
            where TControl : Control, new()
            where TDataContext : new()
        {
            return MkView<TControl, TDataContext>(() => new TDataContext());
        }


        /// <summary>
        /// DataContext will be constructed using the dataContextCtor function.
        /// </summary>
        public static Control MkView<TControl, TDataContext>(Func<TDataContext> dataContextCtor)
            where TControl : Control, new()
        {
            TControl uc = new TControl();
            uc.DataContext = dataContextCtor();
            return uc;
        }

        /// <summary>
        /// Gives the factory the new control, so the view model can keep a reference to its own
        /// view. The return value becomes DataContext.
        /// </summary>
        public static Control MkView<TControl, TDataContext>(Func<TControl, TDataContext> initWithControl)
            where TControl : Control, new()
        {
            TControl control = new TControl();
            control.DataContext = initWithControl(control);
            return control;
        }
    }
}
