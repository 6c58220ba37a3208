/*
 * Parses the text before the first space as a Version, so "1.4.2 build 77" gives 1.4.2.
 */
using System;



namespace Parallax.Models  
{  
    public class VersionWithBuildParser  
    {  
        public static Version Parse(String versionMightHaveBuild)  
        {  
            string bareVersionString = versionMightHaveBuild.Split(" ")[0];  
            return Version.Parse(bareVersionString);  
        }  
    }  
}
