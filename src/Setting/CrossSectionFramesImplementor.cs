/*
 * Holds the number of frames for a cross section, copies each change into the CrossSectionWorker
 * as FrameCrossSectionSize, and then raises TypedValueChangedForDependence followed by
 * TypedValueChanged. It is relevant only while the enable setting is true and relevant and the
 * direction setting is Frame. It listens to the dependence events of both settings and answers
 * each with IsRelevantChanged, carrying a freshly computed IsRelevant. Dispose removes both
 * subscriptions the constructor adds.
 */
using System;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Sets number of frames of cross section data.
    /// </summary>
    class CrossSectionFramesImplementor
        : CrossSectionBase
        , IRangeImplementor<int>
    {
        /// <summary>
        /// Enable and direction settings that together decide IsRelevant.
        /// </summary>
        CollectionSetting<bool> crossSectionEnable_;
        CollectionSetting<CrossSectionDirection> crossSectionDirection_;
        /// <summary>
        /// Worker that receives the frame count on each change.
        /// </summary>
        private CrossSectionWorker crossSectionWorker_;

        private int frameCount_;

        public CrossSectionFramesImplementor(int frameCount, CollectionSetting<bool> crossSectionEnable,
            CollectionSetting<CrossSectionDirection> crossSectionDirection, CrossSectionWorker crossSectionWorker)
        {
            // The starting count is only stored; the worker gets a count only when Value later
            // changes to a different number.
            frameCount_ = frameCount;
            crossSectionEnable_ = crossSectionEnable;
            crossSectionDirection_ = crossSectionDirection;
            crossSectionWorker_ = crossSectionWorker;
            crossSectionDirection_.TypedValueChangedForDependence += crossSectionDirection__TypedValueChangedForDependence;
            crossSectionEnable_.TypedValueChangedForDependence += CrossSectionEnableTypedValueChangedForDependence;
        }

        /// <summary>
        /// Detaches both handlers; without it the two settings keep this object referenced.
        /// </summary>
        public void Dispose()
        {
            crossSectionDirection_.TypedValueChangedForDependence -= crossSectionDirection__TypedValueChangedForDependence;
            crossSectionEnable_.TypedValueChangedForDependence -= CrossSectionEnableTypedValueChangedForDependence;
        }

        /// <summary>
        /// 設定値が変更されたときに発生する。
        /// ここに登録する <see cref="EventHandler"/> デリゲートは
        /// 設定値が変更された事を通知する必要がある、
        /// <see cref="DataProcessing.Setting.CollectionSetting&lt;T>"/>
        /// オブジェクトのためのものであり、
        /// <see cref="CrossSectionFramesImplementor"/> の消費者は使用しない。
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<bool>>
            IsRelevantChanged;

        /// <summary>
        /// 設定値が変更されたときに発生する。
        /// </summary>
        /// <remarks>
        /// <para>このイベント発生を需要とする物は、コレクション中の設定値として可能な値に含まれ、
        /// DeviceSetting オブジェクトに設定出来る形であることが特徴である。</para>
        /// </remarks>
        public event EventHandler<PropertyChangedEventArgs<int>>
            TypedValueChanged;

        /// <summary>
        /// 設定値が変更されたときに発生する。
        /// </summary>
        /// <remarks>
        /// <para>
        /// このイベント発生を需要とする物は、
        /// <see cref="IsRelevant"/> プロパティの値を解釈するなどによって
        /// 設定値の有効性を知ることが出来、
        /// DeviceSetting オブジェクトに設定が出来、
        /// しかも <see cref="CollectionValue"/> プロパティを解釈しない、
        /// これまでの設計思想においては DeviceSetting オブジェクトから
        /// 独立した設計が求められるオブジェクトである。
        /// 典型的には <see cref="PropertiesSource"/> オブジェクトで、
        /// この場合、 <see cref="PropertiesSource"/> オブジェクトの消費者に
        /// DeviceSetting オブジェクトを作らせることを想定して関連変更を通知する。
        /// 機械側の制約に依存した直接的な DeviceSetting 設定や
        /// <see cref="CollectionValue"/> プロパティを使う手法で十分であるならば、
        /// 代わりに <see cref="TypedValueChanged"/> イベントを使用する。
        /// </para>
        /// </remarks>
        public event EventHandler<PropertyChangedEventArgs<int>>
            TypedValueChangedForDependence;

        public int Value
        {
            get
            {
                return frameCount_;
            }
            set
            {
                // Repeating the current count does nothing, so no worker update or event follows.
                if (frameCount_ != value)
                {
                    frameCount_ = value;
                    // The worker is updated before notification, so handlers see it already
                    // holding the new size.
                    crossSectionWorker_.FrameCrossSectionSize = frameCount_;
                    PropertyChangeNotifier(value);
                }
            }
        }

        public bool IsRelevant
        {
            get
            {
                // Example: enable true and relevant with direction Frame gives true; switching
                // direction to any other value gives false.
                return crossSectionEnable_.Value &&
                    crossSectionEnable_.IsRelevant &&
                    crossSectionDirection_.Value ==
                    CrossSectionDirection.Frame;
            }
        }

        public int SetValueAsync
        {
            set
            {
                // このプロパティは使用しない。
                throw new NotSupportedException(
                    "This property is not for this device.");
            }
        }

        /// <summary>
        /// Dependence subscribers hear first, and each event has its own args.
        /// </summary>
        private void PropertyChangeNotifier(int value)
        {
            var e = new PropertyChangedEventArgs<int>(value);
            var h = TypedValueChangedForDependence;
            if (h != null)
                h(this, e);

            var e2 = new PropertyChangedEventArgs<int>(value);
            h = TypedValueChanged;
            if (h != null)
                h(this, e2);
        }

        /// <summary>
        /// Raised on every enable or direction change, even when the computed relevance stays the
        /// same.
        /// </summary>
        private void UpdateRelevance()
        {
            var handler = IsRelevantChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs<bool>(IsRelevant));
        }

        /// <summary>
        /// Any direction change may flip the Frame condition in IsRelevant.
        /// </summary>
        private void crossSectionDirection__TypedValueChangedForDependence(
            object sender,
            PropertyChangedEventArgs<CrossSectionDirection> e)
        {
            UpdateRelevance();
        }

        private void CrossSectionEnableTypedValueChangedForDependence(
            object sender,
            PropertyChangedEventArgs<bool> e)
        {
            UpdateRelevance();
        }
    }
}
