/*
 * Shows dialog boxes one at a time from a static queue. The static Show adds a box and displays it
 * only if no other box is queued. The UI is built from a Resources prefab placed under
 * "MainCanvas", with its own Canvas sorted above other UI. When a button is clicked, the box
 * records its result and Destroy removes the UI. It then calls the result handler, leaves the
 * queue and shows the next queued box.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FirstpassMessageBox {

    /// <summary>
    /// Holds boxes waiting to appear. The box at index 0 is the one on screen, and each box stays
    /// listed until its OnDestroy runs.
    /// </summary>
    static List<FirstpassMessageBox> messageBoxList = new List<FirstpassMessageBox>();

    private string mMessage = string.Empty;
    private Text mLabel;

    public enum MessageBoxType
    {
        OK,
        OKCANCEL
    }

    public enum DialogResult
    {
        OK,
        CANCEL,
        Close
    }

    public delegate void DialogResultHandler(DialogResult result);
    private DialogResultHandler mResultHandler;

    /// <summary>
    /// CANCEL is the default, so calling Destroy directly, without a button click, reports CANCEL
    /// to the handler.
    /// </summary>
    private DialogResult mDialogResult = DialogResult.CANCEL;
    private string mOKButtonText;
    private string mCancelButtonText;
    private bool mFocusOnCancel;
    private string mTitleStr;
    private TextAnchor mTextAnchor;
    MessageBoxType mMessageBoxType = MessageBoxType.OKCANCEL;

    private Button mOKButton;
    private Button mCancelButton;
    private Button mCloseButton;
    private Text mOKButtonLabel;
    private Text mCancelButtonLabel;
    private Text mTitle;

    private FirstpassMessageBox(string message, DialogResultHandler resultHandler,
        MessageBoxType type, string okButtonText, string cancelButtonText, bool focusOnCancel, string title = null, TextAnchor textAnchor = TextAnchor.MiddleCenter)
    {
        mMessage = message;
        mResultHandler = resultHandler;
        mMessageBoxType = type;
        mOKButtonText = okButtonText;
        mCancelButtonText = cancelButtonText;
        mFocusOnCancel = focusOnCancel;
        mTitleStr = title;
        mTextAnchor = textAnchor;
    }

    public static void Show
        (string message,
        DialogResultHandler resultHandler = null, 
        MessageBoxType type= MessageBoxType.OKCANCEL, 
        string okButtonText = null, 
        string cancelButtonText = null, 
        bool focusOnCancel = false, string title = null, TextAnchor textAnchor = TextAnchor.MiddleCenter)
    {
        FirstpassMessageBox msgBox = new FirstpassMessageBox(message, resultHandler, type, okButtonText, cancelButtonText, focusOnCancel, title, textAnchor);
        messageBoxList.Add(msgBox);
        // A count of 1 means nothing else is on screen. Otherwise the box waits until the boxes
        // ahead of it are destroyed.
        if (messageBoxList.Count == 1)
            msgBox.Show();
    }

    public GameObject gameObject { get; private set; }

    protected  void Show()
    {
        // The prefab is instantiated only the first time. Later calls just reactivate the existing
        // object.
        if (!gameObject)
        {
            GameObject prefab = Resources.Load<GameObject>(GetUIName());
            gameObject = UnityEngine.Object.Instantiate<GameObject>(prefab);
            // Needs a scene object named "MainCanvas", the same parent used for the hot update
            // panel.
            gameObject.transform.SetParent(GameObject.Find("MainCanvas").transform, false);
            Canvas msgCanvas = gameObject.AddComponent<Canvas>();
            msgCanvas.overrideSorting = true;
            // Override sorting with order 32766 draws the box above canvases with lower sorting
            // orders. The added GraphicRaycaster lets this nested Canvas receive button clicks.
            msgCanvas.sortingOrder = 32766;
            gameObject.AddComponent<GraphicRaycaster>();
            gameObject.SetActive(true);

            // OnAwake must come first, because OnStart writes into the components OnAwake looks
            // up.
            OnAwake();
            OnStart();
        }
        else
            gameObject.SetActive(true);
    }

    /// <summary>
    /// 销毁
    /// </summary>
    public void Destroy()
    {
        if(gameObject)
        {
            UnityEngine.Object.Destroy(gameObject);
            gameObject = null;
        }

        // The handler and the next box run only after the UI has been removed.
        OnDestroy();
    }

    public string GetUIName()
    {
        return "FirstPassUI/FirstpassMessageBox";
    }

    protected void OnAwake()
    {
        Transform trans = gameObject.transform;


        // These paths must match the prefab hierarchy. If a node is renamed, Find returns null and
        // GetComponent throws.
        mLabel = trans.Find("Content/Label/Text").GetComponent<Text>();

        mOKButton = trans.Find("Content/Buttons/OKButton").GetComponent<Button>();
        mCancelButton = trans.Find("Content/Buttons/CancelButton").GetComponent<Button>();
        mCloseButton = trans.Find("Content/CloseButton").GetComponent<Button>();

        mOKButtonLabel = trans.Find("Content/Buttons/OKButton/Text").GetComponent<Text>();
        mCancelButtonLabel = trans.Find("Content/Buttons/CancelButton/Text").GetComponent<Text>();

        mTitle = trans.Find("Content/LeftLayout/Text").GetComponent<Text>();
    }

    protected void OnStart()
    {
        mLabel.text = mMessage;
        mLabel.alignment = mTextAnchor;
        // A null title keeps the prefab's text, while an empty string clears it.
        if (mTitleStr != null)
        {
            mTitle.text = mTitleStr;
        }
        switch (mMessageBoxType)
        {
            // The OK type hides only the Cancel button; the close button stays usable and reports
            // Close.
            case MessageBoxType.OK:
                mCancelButton.gameObject.SetActive(false);

                break;
            case MessageBoxType.OKCANCEL:
            default:
                break;
        }

        // Null or empty button texts keep the labels from the prefab.
        if (!string.IsNullOrEmpty(mOKButtonText))
            mOKButtonLabel.text = mOKButtonText;
        if (!string.IsNullOrEmpty(mCancelButtonText))
            mCancelButtonLabel.text = mCancelButtonText;

        if (mFocusOnCancel)
        {
            // Only the sprites are swapped, so Cancel looks like the primary button. Each button
            // keeps its own click handler and result.
            Sprite sprite = (mOKButton.targetGraphic as Image).sprite;
            (mOKButton.targetGraphic as Image).sprite = (mCancelButton.targetGraphic as Image).sprite;
            (mCancelButton.targetGraphic as Image).sprite = sprite;
        }

        mOKButton.onClick.AddListener(OnOKButtonClick);
        mCancelButton.onClick.AddListener(OnCancelButtonClick);
        mCloseButton.onClick.AddListener(OnCloseButtonClick);
    }

    protected void OnDestroy()
    {
        // The handler runs before this box leaves the queue. If the handler shows a new box, the
        // queue becomes [this, new], so the new box waits. Remove then leaves [new] and the lines
        // below show it.
        if (mResultHandler != null)
        {
            mResultHandler(mDialogResult);
        }
        messageBoxList.Remove(this);
        if (messageBoxList.Count > 0)
            messageBoxList[0].Show();
    }

    private void OnOKButtonClick()
    {
        mDialogResult = DialogResult.OK;
        Destroy();
    }

    private void OnCancelButtonClick()
    {
        mDialogResult = DialogResult.CANCEL;
        Destroy();
    }

    private void OnCloseButtonClick()
    {
        mDialogResult = DialogResult.Close;
        Destroy();
    }
}
