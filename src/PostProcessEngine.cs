/*
 * Wires an input post-process to an output post-process through one DataRouter, and lets callers
 * run the input side in the background or for a single frame.
 */
using System;

using TorleTo.DataStorage.Metadata;

namespace TorleTo.DataProcessing
{
  class PostProcessEngine
  {
    internal DataRouter Router { get; private set; }

    private InputFilePostProcess inputFilePostProcess_;
    private OutputFilePostProcess outputFilePostProcess_;

    internal PostProcessEngine( InputFilePostProcess inputFilePostProcess, OutputFilePostProcess outputFilePostProcess )
    {
      inputFilePostProcess_ = inputFilePostProcess;
      outputFilePostProcess_ = outputFilePostProcess;
      Update updater = new Update( outputFilePostProcess_.FuncToUpdateMetaData );

      // The router reports updates through the output side's metadata update function; its second
      // argument is passed as null.
      Router = new DataRouter( updater, null );
    }

    public void RunPostProcessAsync()
    {
      inputFilePostProcess_.BeginPostProcess( Router );
    }

    public DataWorkItem RunPostProcessSync( Int64 frame )
    {
      return inputFilePostProcess_.RunPostProcessSync( Router, frame );
    }
  }
}
