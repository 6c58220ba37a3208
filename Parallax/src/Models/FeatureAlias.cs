/*
 * Loads a comma-separated resource into a shared static dictionary once, keyed by the first column
 * and holding the alias and an optional feature id. GetAlias strips a "_read" or "_write" suffix
 * and then looks up the alias. GetFeaturesByFeatureId turns aliases back into distinct Feature
 * objects from Feature.FeatureList. LoadAliases must finish before either lookup returns anything.
 */
using Parallax.Helpers;

namespace Parallax.Models;

public class FeatureAliasItem {
	public string Alias;
	public string FeatureId;
}

public class FeatureAlias {

    protected static Dictionary<string, FeatureAliasItem> FeatureAliases = [];

	public static async Task LoadAliases(string filename) {
		// Only an empty dictionary is filled, so later calls do nothing; a repeated first column
		// makes Add throw.
		if (FeatureAliases.Count == 0) {
			await Task.Run(() => {
				Stream? inputStream = FileNameHelper.GetResourceFilename(filename);
				if (inputStream != null) {
					using var sr = new StreamReader(inputStream);
					string? line;
					while ((line = sr.ReadLine()) != null) {
						var list = line.Split(",");
						string featureId = "none";
						// Rows with fewer than three columns get the feature id "none".
						if(list.Length >= 3) {
							featureId = list[2];
						}
						FeatureAliases.Add(list[0], new FeatureAliasItem() {
							Alias = list[1], FeatureId = featureId
						});
					}
				}
			});
		}
	}

    public static string GetAlias(string featureName) {
        string output = string.Empty;

		string testName;
        // "Speed_read" becomes "Speed"; only the text before the first "_read" is kept, and
        // "_read" is checked before "_write".
        if (featureName.Contains("_read")) {
            testName = featureName.Substring(0, featureName.IndexOf("_read"));
        } else if (featureName.Contains("_write")) {
            testName = featureName.Substring(0, featureName.IndexOf("_write"));
        } else {
            testName = featureName;
        }

        if (FeatureAliases.ContainsKey(testName)) {
            output = FeatureAliases[testName].Alias;
        }

        return output;
    }

    public static List<Feature> GetFeaturesByFeatureId(string featureId){
        var results = FeatureAliases.Where(f => f.Value.FeatureId.Equals(featureId));
		var returnValue = new List<Feature>();
        foreach(var result in results) {
            // Aliases missing from Feature.FeatureList are skipped, and the Contains check keeps
            // one entry when several keys share an alias.
            if (Feature.FeatureList.ContainsKey(result.Value.Alias)) {
				var feature = Feature.FeatureList[result.Value.Alias];
				if (!returnValue.Contains(feature)) { 
                    returnValue.Add(feature);    
                }
            }
        }
        return returnValue;
    }
}
