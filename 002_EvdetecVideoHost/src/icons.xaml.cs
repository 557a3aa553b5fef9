using System;
using System.Windows;
using System.CodeDom.Compiler;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;


/// <summary>
/// resources_icons_xaml
/// </summary>
public class resources_icons_xaml : ResourceDictionary, System.Windows.Markup.IComponentConnector
{
    
    private bool _contentLoaded;
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;
        System.Uri resourceLocater = new System.Uri("/EvdetecVideoHost;component/resources/icons.xaml", System.UriKind.Relative);
        
        #line 1 "..\..\resources\icons.xaml"
        System.Windows.Application.LoadComponent(this, resourceLocater);
        
        #line default
        #line hidden
    }
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
        this._contentLoaded = true;
    }
}
