/*
 * Holds the selected cross-section direction, copies each change into the CrossSectionWorker and
 * then announces it, first through TypedValueChangedForDependence and then through
 * TypedValueChanged. Relevance comes from the enable setting: this object is relevant only while
 * that setting is both true and relevant. Whenever the enable setting raises its dependence event,
 * this object raises IsRelevantChanged. The constructor subscribes to the enable setting and
 * Dispose removes that subscription, so each instance needs Dispose to detach. Asynchronous
 * setting is rejected.
 */
using System;
using System.Collections.ObjectModel;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Sets cross sectional data collection direction.
    /// </summary>
    class CrossSectionDirectionCollectionImplementor
        : CrossSectionBase
        , ICollectionImplementor<CrossSectionDirection>
    {
        /// <summary>
        /// 値の一覧を表すコレクション。
        /// </summary>
        private readonly ReadOnlyCollection<CrossSectionDirection>
            valueCollection_;

        /// <summary>
        /// Enable setting that gates IsRelevant; this object listens to its dependence event.
        /// </summary>
        CollectionSetting<bool> crossSectionEnable_;
        private CrossSectionWorker crossSectionWorker_;

        public CrossSectionDirectionCollectionImplementor(ReadOnlyCollection<CrossSectionDirection> values, CollectionSetting<bool> crossSectionEnable, CrossSectionWorker crossSectionWorker)
        {
            valueCollection_ = values;
            crossSectionEnable_ = crossSectionEnable;
            crossSectionWorker_ = crossSectionWorker;
            // Until Dispose runs, the enable setting holds a reference to this object through this
            // handler.
            crossSectionEnable_.TypedValueChangedForDependence += CrossSectionEnableTypedValueChangedForDependence;
        }

        public void Dispose()
        {
            crossSectionEnable_.TypedValueChangedForDependence -= CrossSectionEnableTypedValueChangedForDependence;
        }

        /// <summary>
        /// 設定値が変更されたときに発生する。
        /// ここに登録する <see cref="EventHandler"/> デリゲートは
        /// 設定値が変更された事を通知する必要がある、
        /// <see cref="DataProcessing.Setting.CollectionSetting&lt;T>"/>
        /// オブジェクトのためのものであり、
        /// <see cref="CrossSectionDirectionCollectionImplementor"/> の消費者は使用しない。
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
        public event EventHandler<PropertyChangedEventArgs<CrossSectionDirection>>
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
        public event EventHandler<PropertyChangedEventArgs<CrossSectionDirection>>
            TypedValueChangedForDependence;

        /// <summary>
        /// Starts at the enum's default and is not sent to the worker here; the worker only learns
        /// the direction when Value changes.
        /// </summary>
        CrossSectionDirection direction_;
        public CrossSectionDirection Value
        {
            get
            {
                return direction_;
            }
            set
            {
                // Assigning the current direction again neither touches the worker nor raises
                // events.
                if (direction_ != value)
                {
                    direction_ = value;
                    // The worker is updated before either event fires, so handlers already find
                    // the new direction there.
                    crossSectionWorker_.Direction = direction_;
                    PropertyChangeNotifier(value);
                }
            }
        }

        public bool IsRelevant
        {
            get
            {
                return crossSectionEnable_.Value &&
                    crossSectionEnable_.IsRelevant;
            }
        }

        /// <summary>
        /// The setter always throws NotSupportedException; changes go through Value.
        /// </summary>
        public CrossSectionDirection SetValueAsync
        {
            set
            {
                // このプロパティは使用しない。
                throw new NotSupportedException(
                    "This property is not for this device.");
            }
        }

        private void PropertyChangeNotifier(CrossSectionDirection value)
        {
            var e = new PropertyChangedEventArgs<CrossSectionDirection>(value);
            // Each event gets its own args object, and dependence subscribers are notified before
            // TypedValueChanged subscribers.
            var h = TypedValueChangedForDependence;
            if (h != null)
                h(this, e);

            var e2 = new PropertyChangedEventArgs<CrossSectionDirection>(value);
            h = TypedValueChanged;
            if (h != null)
                h(this, e2);
        }

        private void CrossSectionEnableTypedValueChangedForDependence(
            object sender,
            PropertyChangedEventArgs<bool> e)
        {
            // The enable setting's args are forwarded as they are, so the bool carried is the
            // enable value, not a recomputed IsRelevant.
            var h = IsRelevantChanged;
            if (h != null)
                h(this, e);
        }
    }
}
