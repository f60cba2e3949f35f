using System;
using TorveNor.Design.Flow;

namespace TorveNor.ProjectConversion
{
    public interface IStepConverter
    {
        /// <summary>
        /// Converts an old step into a Decisions Step (with name, input mapping, etc)
        /// </summary>
        /// <param name="allConversionData"></param>
        /// <param name="stepToConvert"></param>
        /// <returns></returns>
        FlowStep ConvertStep(ConversionData allConversionData, ConvertedStep stepToConvert);

        /// <summary>
        /// Return the 'type' that this step converter will convert
        /// </summary>
        /// <returns></returns>
        String GetTypeICanConvertFrom();

        
        /// <summary>
        /// Maps a path name leaving the old step to the outcome name the new step uses; called once
        /// per outgoing connection.
        /// </summary>
        String ConvertPath(String originalPath);
    }
}
