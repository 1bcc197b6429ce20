/*
 * Defines a cosmic-ray correction post-process. Its constructor pairs a CosmicRayValidator with a
 * CosmicRayCorrectionWorker, and the two public properties write each setting to both objects so
 * they stay in step. When loaded, it adds the worker to the engine's route, binds the output block
 * to itself, and records the method and kernel size as metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace TorleTo.DataProcessing
{
	public class CosmicRayCorrectionPostProcess : PostProcessBase
	{
		#region Constructor

		public CosmicRayCorrectionPostProcess()
			: base( "CosmicRayCorrection" )
		{
            this.Validator_ = new CosmicRayValidator();
			cosmicRayCorrectionWorker_ = new CosmicRayCorrectionWorker();
		}

		#endregion

		#region Public Properties

		public Int32 KernalSize
		{
			get { return ((CosmicRayValidator) Validator_).KernalSize; }
			// Writing to both the validator and the worker keeps validation and runtime correction
			// on the same kernel size; the getter reads only the validator.
			set
			{
				((CosmicRayValidator) Validator_).KernalSize = value;
				cosmicRayCorrectionWorker_.KernelSize = value;
			}
		}

		public CosmicRayCorrectionMethod FilterType
		{
			get { return ((CosmicRayValidator) Validator_).FilterType; }
			// As with KernalSize, the value goes to the validator and the worker, so neither can
			// drift from the other.
			set
			{
				((CosmicRayValidator) Validator_).FilterType = value;
				cosmicRayCorrectionWorker_.Method = value;
			}
		}

		#endregion

		#region Overrides

		protected override void OnLoad()
		{
			// add main runtime item.
			PostProcessEngine_.Router.Route.Add(cosmicRayCorrectionWorker_);

			// assign post process to and output block.
			outputFilePostProcess_.PostProcess = this;

			this.DataModified = CreateMetaDataString();
		}

		protected override void OnCompleted( object sender, AsyncCompletedEventArgs e )
		{
		}

		/// <summary>
		/// The try/do flag is ignored here; the result depends only on the validator's current
		/// settings.
		/// </summary>
		protected override ValidationResults OnValidate( bool DoItOrTryIt )
		{
			return this.Validator_.Validate();
		}

		#endregion

		#region Private Methods

		private Dictionary<string, object> CreateMetaDataString()
		{
			Dictionary<string, object> retVal = new Dictionary<string, object>();

			Int32 length = KernalSize;

			retVal.Add( "method", FilterType.ToString() );
			// XmlConvert gives culture-invariant text, so a kernel size of 5 is stored as "5"
			// under the key "kernelSize".
			retVal.Add( "kernelSize", XmlConvert.ToString( length ) );

			return retVal;
		}

		#endregion

		#region Private Members

		CosmicRayCorrectionWorker cosmicRayCorrectionWorker_;

		#endregion
	}
}
