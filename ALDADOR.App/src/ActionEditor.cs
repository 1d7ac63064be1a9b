/*
 * Builds one editable row for a PosAction: a kind dropdown, X, Y and delay text boxes, a Position
 * button and a remove button in a WrapPanel. The constructor copies the given action into the
 * controls, and Value reads them back into a new PosAction. The owner supplies the pick callback
 * and listens to RemoveRequested to drop the row.
 */
using System; using System.Collections.Generic; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Media; using ALDADOR.App.Windows; using ALDADOR.Core;
namespace ALDADOR.App;
public sealed class ActionEditor : Border {
    private readonly ComboBox kind = new(){Width=120,ItemsSource=Enum.GetValues(typeof(ActionKind))}; private readonly TextBox x=new(){Width=62}; private readonly TextBox y=new(){Width=62}, delay=new(){Width=72}; public event Action? RemoveRequested;
    /// <summary>
    /// If pick returns null the coordinates stay as they were, and an InvalidOperationException
    /// from it is shown in a message box instead of escaping the async click handler.
    /// </summary>
    public ActionEditor(PosAction value, Func<Task<PosWindows.Point?>> pick){kind.SelectedItem=value.Kind;x.Text=value.X.ToString();y.Text=value.Y.ToString();delay.Text=value.DelayMs.ToString();Margin=new(0,0,0,12);BorderBrush=new SolidColorBrush(Color.FromRgb(45,61,80));BorderThickness=new(0,0,0,1);var panel=new WrapPanel();Field("Aktion",kind,panel);Field("X",x,panel);Field("Y",y,panel);Field("Warten davor (ms)",delay,panel);var position=new Button{Content="Position",Padding=new(10,8,10,8),VerticalAlignment=VerticalAlignment.Center};position.Click+=async(_,_)=>{try{var picked=await pick();if(picked is{} point){x.Text=point.X.ToString();y.Text=point.Y.ToString();}}catch(InvalidOperationException ex){MessageBox.Show(ex.Message);}};panel.Children.Add(position);var remove=new Button{Content="×",Padding=new(10,8,10,8),VerticalAlignment=VerticalAlignment.Center};remove.Click+=(_,_)=>RemoveRequested?.Invoke();panel.Children.Add(remove);Child=panel;}
    /// <summary>
    /// int.Parse throws on empty or non-integer text, so Value only succeeds once all three boxes
    /// hold whole numbers; Field stacks a small label above each input.
    /// </summary>
    public PosAction Value() => new((ActionKind)kind.SelectedItem!, int.Parse(x.Text), int.Parse(y.Text), int.Parse(delay.Text)); private static void Field(string label,FrameworkElement input,WrapPanel panel){var box=new StackPanel{Margin=new(0,0,8,0)};box.Children.Add(new TextBlock{Text=label,FontSize=11});box.Children.Add(input);panel.Children.Add(box);}
}
