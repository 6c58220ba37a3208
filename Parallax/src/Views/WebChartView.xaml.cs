/*
 * Hosts a Dygraph line chart inside a hybrid web view and feeds it live samples. A bound Gauge
 * supplies the label and data colors and the series count, which sets the width of the initial CSV
 * row. GetChartHTML inlines the embedded dygraph script and these values into one HTML page. The
 * constructor shows a placeholder page, and the first page-load-complete swaps in the chart page
 * and sets _setupComplete. After that, LoadGraphValue pushes points through the page's reload()
 * function. EvaluateJS gets LogMessage as its callback, which writes to the main page status
 * message.
 */
using HybridWebViewMobile;
using HybridWebView = HybridWebViewMobile.HybridWebView;
using Parallax.Helpers;
using Parallax.Models;
using Parallax.ViewModels;
using System.Globalization;
using System.Text.Json;

namespace Parallax.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebChartView : ContentView
    {
        /// <summary>
        /// A new Gauge runs OnGaugePropertyChanged, which copies its colors and series count into
        /// this view for the next HTML build.
        /// </summary>
        public static readonly BindableProperty GaugeProperty =
                      BindableProperty.Create(nameof(Gauge),
                                              typeof(Gauge),
                                              typeof(WebChartView),
                                              defaultValue: null,
                                              defaultBindingMode: BindingMode.OneWay,
                                              validateValue: null,
                                              propertyChanged: OnGaugePropertyChanged);

        /// <summary>
        /// Goes into the viewport meta tag, and its change callback is empty. A new value therefore
        /// only takes effect when the page HTML is next built.
        /// </summary>
        public static readonly BindableProperty InitialScaleProperty =
            BindableProperty.Create(nameof(InitialScale),
                                    typeof(string),
                                    typeof(WebChartView),
                                    defaultValue: null,
                                    defaultBindingMode: BindingMode.OneWay, 
                                    propertyChanged: OnInitialScalePropertyChanged);

        /// <summary>
        /// _initialPageLoadCompleted makes the placeholder-to-chart swap happen once.
        /// _setupComplete keeps LoadGraphValue from calling reload() before the chart HTML has been
        /// assigned.
        /// </summary>
        bool _initialPageLoadCompleted = false;
        bool _setupComplete = false;

        public Gauge Gauge
        {
            get { return (Gauge)GetValue(GaugeProperty); }
            set { SetValue(GaugeProperty, value); }
        }
        private static void OnGaugePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var graph = bindable as WebChartView;
            Gauge gauge = (Gauge)newValue;
            
            if (gauge != null)
            {
                gauge.WebChart = graph;
                graph.LabelColor = gauge.LabelColorString;
                graph.DataColor = gauge.DataColorString;
                // A one-entry list is ignored, because DataColor above already set a single quoted
                // color for the colors option.
                if(gauge.DataColorList != null && gauge.DataColorList.Count > 1)
                {
                    graph.DataColorList = gauge.DataColorList;
                }

                // Builds a zero row with ValueCount + 1 fields: one for the x value and one per
                // series. For example, ValueCount 2 gives "0,0,0" and ValueCount 0 gives "0".
                graph.InitialDataString = String.Concat(Enumerable.Repeat("0,", gauge.ValueCount)) + "0";
            }
        }

        public string InitialScale 
        {
            get { return (string)GetValue(InitialScaleProperty); }
            set { SetValue(InitialScaleProperty, value); }
        }

        protected void LogMessage(string message)
        {
            MainPageViewModel.Instance.StatusMessage = message;
        }

        private static void OnInitialScalePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }

        public WebChartView()
        {
            InitialScale = "1.0";
            InitializeComponent();
            
            // Needs hybridWebView, which exists only after InitializeComponent. It registers the
            // page callbacks and shows the placeholder page.
            Jsonfunctions(hybridWebView);
            LabelColor = "#FFFFFF";
            DataColor = "#FFFFFF";
        }

        /// <summary>
        /// Write-only. Assigning replaces the whole page, so every point pushed earlier is
        /// discarded.
        /// </summary>
        public string ChartHTMLString
        {
            set
            {
                hybridWebView.Source = new HtmlWebViewSource() { Html = value };
            }
        }

        public async void RefreshChartHTMLString()
        {
            // Rebuilds the page from the current colors, scale and initial row, and init() then
            // recreates the empty data array and the chart.
            ChartHTMLString = GetChartHTML();
            _setupComplete = true;
            await hybridWebView.EvaluateJS(string.Format("init();"),
                                           LogMessage,
                                           null);
        }

        /// <summary>
        /// Does nothing until _setupComplete. The index is the x value. The invariant culture keeps
        /// '.' as the decimal point so the JavaScript literal parses; for example, (3, 1.5f) sends
        /// "reload([3, 1.5]);". reload() then drops the oldest rows while the newest x minus the
        /// oldest x exceeds slidingWindowSize.
        /// </summary>
        public async void LoadGraphValue(int index, float value)
        {
            if(_setupComplete)
            {
                await hybridWebView.EvaluateJS(string.Format(CultureInfo.InvariantCulture, "reload([{0}, {1}]);", index, value),
                                               LogMessage,
                                               null);
            }
        }
    
        /// <summary>
        /// Two-series form. The number of values sent should match the series count used to build
        /// InitialDataString.
        /// </summary>
        public async void LoadGraphValue(int index, float value1, float value2)
        {
            if(_setupComplete)
            {
                await hybridWebView.EvaluateJS(string.Format(CultureInfo.InvariantCulture, "reload([{0}, {1}, {2}]);", index, value1, value2),
                                               LogMessage,
                                               null);
            }
        }
    
        string _labelColor;
        public string LabelColor
        {
            get { return _labelColor; }
            set
            {
                // Strings longer than 7 characters are taken as #AARRGGBB, and "#FF" is removed to
                // leave #RRGGBB; for example, "#FF00FF00" becomes "#00FF00". Other alpha values
                // stay 9 characters long. The value must not be null, because Length is read
                // first.
                var colorString = value;
                if(colorString.Length > 7)
                {
                    colorString = colorString.Replace("#FF", "#");
                }
                if (_labelColor != colorString)
                {
                    _labelColor = colorString;
                }
            }
        }

        string _dataColorArray;
        string _dataColor;
        public string DataColor
        {
            get { return _dataColor; }
            set
            {
                var colorString = value;
                if (colorString.Length > 7)
                {
                    colorString = colorString.Replace("#FF", "#");
                }
                if(_dataColor != colorString)
                {
                    _dataColor = colorString;
                    // Setting DataColor also resets the colors array to this one color. That is
                    // why OnGaugePropertyChanged sets DataColor before DataColorList.
                    _dataColorArray = "'" + _dataColor + "'";
                }
            }
        }

        /// <summary>
        /// Write-only. Rebuilds the colors option as comma-separated quoted hex strings, for
        /// example "'#FF0000','#00FF00'". An empty list leaves an empty string.
        /// </summary>
        public List<Color> DataColorList
        {
            set
            {
                _dataColorArray = "";
                for(int i=0;i<value.Count;i++)
                {
                    string colorString = value[i].ToHex();
                    if (colorString.Length > 7)
                    {
                        colorString = colorString.Replace("#FF", "#");
                    }
                    if(_dataColorArray.Length > 0)
                    {
                        _dataColorArray += ",";
                    }
                    _dataColorArray += "'" + colorString + "'";
                }
            }
        }

        /// <summary>
        /// The default is one x field plus one series.
        /// </summary>
        string _initialDataString = "0,0";
        public string InitialDataString
        {
            get { return _initialDataString; }
            set
            {
                if (_initialDataString != value)
                {
                    _initialDataString = value;
                }
            }
        }

        protected string GetChartHTML()
        {
            // Stays empty if the embedded script resource cannot be opened.
            string retVal = "";

            using (var stream = FileNameHelper.GetResourceFilename("Graphing/dygraph-combined.js"))
            {
                if (stream != null)
                {
                    string content;
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        content = sr.ReadToEnd();
                    }

                    // Always false here, so the body background is 000000.
                    bool isDefault = false;

                    var shortTitle = "";

                    // Becomes slidingWindowSize: the span of x values kept in the chart before old
                    // rows are shifted out.
                    int sliderSize = 200;
                    // Placeholders: {0} body background, {1} label font color, {2} inlined dygraph
                    // script, {3} window size, {4} y-axis label, {5} axis label color, {6} colors
                    // array, {7} initial CSV row. Braces in the CSS and JavaScript are doubled so
                    // string.Format leaves them literal. InitialScale is concatenated in, not
                    // formatted.
                    retVal = string.Format(
@"<!DOCTYPE html>
<html lang='en'>
  <head>
    <meta charset='utf-8'>
    <meta name='viewport' content='width=device-width, initial-scale=" + InitialScale + @"'>
    <meta name='description' content=''>
    <meta name='author' content=''>
 <META HTTP-EQUIV='Pragma' CONTENT='no-cache'>
 <META HTTP-EQUIV='Expires' CONTENT='-1'>

    <style>
      canvas
      {{
        -webkit-touch-callout: none;
        -webkit-user-select: none;
        -khtml-user-select: none;
        -moz-user-select: none;
        -ms-user-select: none;
        user-select: none;
        outline: none;
        -webkit-tap-highlight-color: rgba(255, 255, 255, 0);
      }}
      #chartContainer {{
        width: 100%;
        height: 100%;
        position: absolute;
        left: 0px;
        top: 0px;
      }}
    </style>
  </head>

  <body onload='init();' bgcolor=#{0}>
  <div id='leftLabel' align=right>
    <font size='-2' color='{1}' align=right>
  </div>
  <div id='chartContainer'></div>
  <script>
{2}
  </script>
  <script type='text/javascript'>
  var chart;

  function reload(newData)
  {{
    window.data.push(newData);
    while ((newData[0] - window.data[0][0]) > window.slidingWindowSize)
    {{
      window.data.shift();
    }}
    chart.updateOptions({{'file':data}});
  }}


	 function init()
  {{
     window.data = [];
     window.slidingWindowSize = {3};

    // Create the chart
    chart = new Dygraph(
      document.getElementById('chartContainer'),
      '{7}\n',
      {{
        labelsDiv: 'leftLabel',
        ylabel: '{4}',
        axisLabelColor: '{5}',
        drawAxesAtZero: true,
        animatedZooms: false,
        legend: 'never',
        hideOverlayOnMouseOut: true,
        axes:
        {{
          x:
          {{
            valueFormatter: function(v, opts, seriesName, dygraph, row, col)
            {{
              return seriesName + ': ' + v;
            }}
          }}
        }},
        colors:[{6}],
        interactionModel: {{}}
      }}
    );
  }};
  </script>
  </body>
</html>
", isDefault ? "FFFFFF" : "000000", LabelColor, content, sliderSize, shortTitle, LabelColor, _dataColorArray, InitialDataString);
                }
            }
            return retVal;
        }

        public void Jsonfunctions(HybridWebView hybridWebView)
        {
            // Messages from the page are read as JSON with Function and Json fields. Text that
            // fails to deserialize becomes null and is skipped.
            hybridWebView.RegisterAction(data =>
            {
                InvokeJsonFunction result = null;
                try
                {
                    result = JsonSerializer.Deserialize<InvokeJsonFunction>(data);
                }
                catch
                {
                    result = null;
                }

                if (result != null)
                {
                    switch (result.Function)
                    {
                    }
                }
            });

            // The first completion comes from the placeholder and triggers the swap to the chart
            // page. The flag stops the chart page's own load from replacing the page again in a
            // loop.
            hybridWebView.RegisterPageLoadCompleteAction(() =>
            {
                // Hack for WebViews that could not localize url before page loaded 
                if (_initialPageLoadCompleted == false)
                {
                    _initialPageLoadCompleted = true;
                    ChartHTMLString = GetChartHTML();
                    _setupComplete = true;
                }

            }, url =>
            {
                // Navigating (not used)
            });

            // Assigned after both callbacks are registered so the placeholder's load completion
            // reaches the handler above.
            ChartHTMLString = "<html><body bgcolor='#000000' text='#FFFFFF'><p>Loading...</p></body></html>";
        }

        /// <summary>
        /// Message shape posted by the page: a function name and its JSON payload.
        /// </summary>
        public class InvokeJsonFunction
        {
            public string Function { get; set; }
            public string Json { get; set; }
        }
    }
}
