// Stand-in for Unity's legacy UnityEngine.UI.InputField: the value (limit, single line,
// onValueChanged), its display in textComponent and placeholder, and focus as selection. The player
// types by setting text; there is no caret or OS keyboard.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }

        private string valor = "";
        private Text componente;
        private Graphic marcador;
        private ContentType contenido;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text { get => valor; set => Poner(value, true); }

        public void SetTextWithoutNotify(string input) => Poner(input, false);

        public Text textComponent { get => componente; set { componente = value; Mostrar(); } }
        public Graphic placeholder { get => marcador; set { marcador = value; Mostrar(); } }
        public ContentType contentType { get => contenido; set { contenido = value; Mostrar(); } }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);

        // Focused while it is the EventSystem's selected object.
        public bool isFocused
        {
            get
            {
                EventSystem sistema = EventSystem.current;
                return sistema != null && IsActive() && sistema.currentSelectedGameObject == gameObject;
            }
        }

        protected override void OnEnable() { base.OnEnable(); Mostrar(); }

        // A single line drops newlines and tabs; the limit cuts the end; listeners hear only a
        // real change.
        private void Poner(string nuevo, bool avisar)
        {
            nuevo = (nuevo ?? "").Replace("\0", "");
            if (lineType == LineType.SingleLine) nuevo = nuevo.Replace("\n", "").Replace("\t", "");
            if (characterLimit > 0 && nuevo.Length > characterLimit) nuevo = nuevo.Substring(0, characterLimit);
            if (nuevo == valor) return;
            valor = nuevo;
            Mostrar();
            if (avisar) onValueChanged.Invoke(valor);
        }

        // The label shows the value (masked for passwords); the placeholder only while it is empty.
        private void Mostrar()
        {
            if (componente != null) componente.text = contenido == ContentType.Password ? new string('*', valor.Length) : valor;
            if (marcador != null) marcador.enabled = valor.Length == 0;
        }
    }
}
