/*
 * Holds runtime state for animation parameters, keyed by parameter name, creating float and vector
 * Instance objects lazily on first read or write. A dictionary gives lookup by name, while a
 * parallel list keeps creation order for Update and for pushing PreviewMode. Plain setters write
 * only TargetValue, GetValue returns Value, and the NoBlend paths also touch the current value.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Moon {
    public class AnimationParameterSet {
        /// <summary>
        /// Getters add entries too, so reading through this shared object adds instances that every
        /// holder of Empty will see.
        /// </summary>
        public static readonly AnimationParameterSet Empty = new AnimationParameterSet();

        private bool m_previewMode;
        private Dictionary<string, AnimationParameter.Instance> m_parameters = new Dictionary<string, AnimationParameter.Instance>();
        /// <summary>
        /// Filled alongside the dictionary; if a name is reused by the other parameter type, the
        /// dictionary entry is replaced but the old instance stays here and is still updated.
        /// </summary>
        private List<AnimationParameter.Instance> m_parametersList = new List<AnimationParameter.Instance>();

        public bool PreviewMode {
            get => m_previewMode;
            // Existing instances receive the flag here; instances created later copy m_previewMode
            // when they are made.
            set {
                m_previewMode = value;
                foreach (var instance in m_parametersList) {
                    instance.PreviewMode = value;
                }
            }
        }

        public Dictionary<string, AnimationParameter.Instance> Parameters => m_parameters;

        /// <summary>
        /// Sampled by the animator after every evaluation of its graph.
        /// </summary>
        public List<RootMotionSampleRequest> RootMotionSampleRequests { get; } = new List<RootMotionSampleRequest>();

        /// <summary>
        /// Only float and vector instances are checked, and T filters by the parameter asset's
        /// type, so T = AnimationParameter yields both kinds in creation order.
        /// </summary>
        public List<T> GetParametersOfType<T>() where T : AnimationParameter {
            var result = new List<T>();
            foreach (var instance in m_parametersList) {
                if (instance is FloatAnimationParameter.Instance floatInstance && floatInstance.Parameter is T floatParameter) {
                    result.Add(floatParameter);
                } else if (instance is VectorAnimationParameter.Instance vectorInstance && vectorInstance.Parameter is T vectorParameter) {
                    result.Add(vectorParameter);
                }
            }
            return result;
        }

        public List<FloatAnimationParameter> GetFloatParameters() {
            var result = new List<FloatAnimationParameter>();
            foreach (var instance in m_parametersList) {
                if (instance is FloatAnimationParameter.Instance floatInstance) {
                    result.Add(floatInstance.Parameter);
                }
            }
            return result;
        }

        public void Update(float dt) {
            foreach (var instance in m_parametersList) {
                instance.Update(dt);
            }
        }

        /// <summary>
        /// Returns the current Value; like every getter here, it creates an instance if the name
        /// has none yet.
        /// </summary>
        public float GetValue(FloatAnimationParameter parameter) {
            return GetOrAddParameterInstance(parameter).Value;
        }

        /// <summary>
        /// Returns TargetValue, the last value written, instead of the current Value.
        /// </summary>
        public float GetValueNoBlend(FloatAnimationParameter parameter) {
            return GetOrAddParameterInstance(parameter).TargetValue;
        }

        /// <summary>
        /// Missing name, or a vector instance under the same name, both lead to a new float
        /// instance that overwrites the dictionary slot and is appended to the list. Example: a
        /// vector "speed" then a float "speed" leaves two list entries but one dictionary entry.
        /// </summary>
        public FloatAnimationParameter.Instance GetOrAddParameterInstance(FloatAnimationParameter parameter) {
            var name = parameter.GetCachedName();
            if (m_parameters.TryGetValue(name, out var existing) && existing is FloatAnimationParameter.Instance floatInstance) {
                return floatInstance;
            }

            var instance = new FloatAnimationParameter.Instance(parameter);
            instance.PreviewMode = m_previewMode;
            m_parameters[name] = instance;
            m_parametersList.Add(instance);
            return instance;
        }

        /// <summary>
        /// Private vector counterpart of the float lookup, with the same replacement rule when the
        /// name holds a float instance.
        /// </summary>
        private VectorAnimationParameter.Instance GetOrAddParameterInstance(VectorAnimationParameter parameter) {
            var name = parameter.GetCachedName();
            if (m_parameters.TryGetValue(name, out var existing) && existing is VectorAnimationParameter.Instance vectorInstance) {
                return vectorInstance;
            }

            var instance = new VectorAnimationParameter.Instance(parameter);
            instance.PreviewMode = m_previewMode;
            m_parameters[name] = instance;
            m_parametersList.Add(instance);
            return instance;
        }

        public void SetValue(FloatAnimationParameter parameter, float value) {
            GetOrAddParameterInstance(parameter).TargetValue = value;
        }

        /// <summary>
        /// Writes both fields, so GetValue returns the new vector at once.
        /// </summary>
        public void SetValueNoBlend(VectorAnimationParameter parameter, Vector3 value) {
            var instance = GetOrAddParameterInstance(parameter);
            instance.TargetValue = value;
            instance.Value = value;
        }

        /// <summary>
        /// Float version hands the work to the instance's own SetValueNoBlend.
        /// </summary>
        public void SetValueNoBlend(FloatAnimationParameter parameter, float value) {
            GetOrAddParameterInstance(parameter).SetValueNoBlend(value);
        }

        public Vector3 GetValue(VectorAnimationParameter parameter) {
            return GetOrAddParameterInstance(parameter).Value;
        }

        public void SetValue(VectorAnimationParameter parameter, Vector3 value) {
            GetOrAddParameterInstance(parameter).TargetValue = value;
        }

        /// <summary>
        /// Checks the name only and creates nothing, so an instance of a different type under the
        /// same name still counts.
        /// </summary>
        public bool HasValueForParameter(AnimationParameter parameter) {
            return m_parameters.ContainsKey(parameter.GetCachedName());
        }

        /// <summary>
        /// Returns null when the name is absent or when the stored instance is not a T; never
        /// creates an entry.
        /// </summary>
        public T GetParameterInstance<T>(AnimationParameter parameter) where T : AnimationParameter.Instance {
            if (m_parameters.TryGetValue(parameter.GetCachedName(), out var instance)) {
                return instance as T;
            }
            return null;
        }

        /// <summary>
        /// One line per entry, name then the instance's ToString, in dictionary enumeration order.
        /// </summary>
        public string GetInfo() {
            var builder = new StringBuilder();
            foreach (var pair in m_parameters) {
                builder.Append(pair.Key);
                builder.Append(": ");
                builder.AppendLine(pair.Value.ToString());
            }
            return builder.ToString();
        }
    }
}
