/*
 * Lists the FMOD event ids from SoundLoader.eventIdMap as a collapsible folder tree and plays the
 * chosen event for listening. LoadEvents turns the sorted ids into one flat list, m_aryEli,
 * inserting folder rows where path segments change and recording each row's depth. Rows are cloned
 * from a template, and only depth-0 rows start visible. Update applies navigation keys to that
 * list; UpdateVisible handles expansion, and PlaySelectedEvent keeps one EventInstance in
 * m_evtPlaying that follows the SoundPlayer transform.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;


public class SoundTester : MonoBehaviour
{




    public GameObject itemTemplate;             // Template for highlight/open/closed.
    /// <summary>
    /// Left padding per depth level; a depth-2 row gets 2 * indentWidth.
    /// </summary>
    public int indentWidth;
    public Text playingTitle;
    public Text playingProgress;
    public Text playingDuration;
    public Button pauseEvent;
    public Button playEvent;
    public Color selectedColor = Color.white;
    public Color unselectedColor = Color.clear;
    public Image noEvent;

    /// <summary>
    /// One tree row. Folder rows have no eventid and, because a deeper row follows them, pick up
    /// template images named 'open' and 'closed'. Event rows leave those null, and the code tells
    /// the two kinds apart by that null check.
    /// </summary>
    struct EventListItem
    {
        public string title;
        public int depth;
        public string eventid;
        public Image highlight;
        public GameObject gobj;
        public GameObject gobjOpen;
        public GameObject gobjClosed;
    }

    /// <summary>
    /// Index of the highlighted row in m_aryEli, -1 until LoadEvents selects one.
    /// </summary>
    int m_iEliSelected = -1;
    /// <summary>
    /// Row whose event was last started, or -1; the status texts read it.
    /// </summary>
    int m_iEliPlaying = -1;
    Transform m_xfmListener;
    List<EventListItem> m_aryEli;
    public EventInstance m_evtPlaying;

    void Awake()
    {
        // Stops whatever SoundPlayer is playing before the list is built.
        m_xfmListener = SoundPlayer.instance.transform;
        SoundPlayer.StopSounds();
        LoadEvents();
        ShowSelectedEventInfo();
        pauseEvent.onClick.AddListener(PauseEvent);
        playEvent.onClick.AddListener(PlayEvent);
    }

    void Update()
    {
        if (Controls.actual.GetKeycodeDown(KeyCode.Escape))
        {
            GameStateMachine.Pop("soundtest");
            return;
        }

        // Up and Down skip inactive rows, which are rows hidden inside collapsed folders, and stop
        // at either end.
        if (Controls.actual.GetKeyDown(Key.UI_Up))
        {
            for ( int iEli=m_iEliSelected-1; iEli>=0; --iEli )
            {
                if (m_aryEli[iEli].gobj.activeSelf)
                {
                    SetSelected(iEli);
                    break;
                }
            }
        }

        if (Controls.actual.GetKeyDown(Key.UI_Down))
        {
            for ( int iEli=m_iEliSelected+1; iEli<m_aryEli.Count; ++iEli )
            {
                if (m_aryEli[iEli].gobj.activeSelf)
                {
                    SetSelected(iEli);
                    break;
                }
            }
        }

        // Left on an open folder collapses it; otherwise it jumps to the nearest earlier row of
        // smaller depth, which in this flat order is the parent.
        if (Controls.actual.GetKeyDown(Key.UI_Left) && m_iEliSelected >= 0)
        {
            EventListItem eli = m_aryEli[m_iEliSelected];

            if (eli.gobjClosed != null && !eli.gobjClosed.activeSelf)
            {
                ActivateSelected();
            }
            else
            {
                int depth = eli.depth;
                for ( int iEli=m_iEliSelected-1; iEli>=0; --iEli )
                {
                    if (m_aryEli[iEli].depth < depth)
                    {
                        SetSelected(iEli);
                        break;
                    }
                }
            }
        }

        // Right on a closed folder expands it; otherwise it moves to the next row only if that row
        // is deeper, meaning a child of an open folder.
        if (Controls.actual.GetKeyDown(Key.UI_Right) && m_iEliSelected >= 0)
        {
            EventListItem eli = m_aryEli[m_iEliSelected];

            if (eli.gobjClosed != null && eli.gobjClosed.activeSelf)
            {
                ActivateSelected();
            }
            else
            {
                int iEli = m_iEliSelected+1;
                if (iEli < m_aryEli.Count && m_aryEli[iEli].depth > eli.depth)
                {
                    SetSelected(iEli);
                }
            }
        }

        // The position refresh is skipped only on the confirm frame, where PlaySelectedEvent sets
        // the position itself.
        if (Controls.actual.GetKeyDown(Key.UI_Confirm))
        {
            ActivateSelected();
        }
        else
        {
            UpdateEventPosition();
        }

        // Ctrl+Shift+D writes the tree to event_names.txt: one tab per depth, with rows that have
        // open/closed markers prefixed by '// '.
        if (Controls.actual.GetKeycode(KeyCode.D, MetaKey.ControlAndShift))
        {
            StringBuilder sb = new StringBuilder();

            foreach (EventListItem eli in m_aryEli)
            {
                if (eli.depth > 0)
                {
                    sb.Append(new string('\t', eli.depth));
                }
                if (eli.gobjClosed == null)
                {
                    sb.AppendLine(eli.title);
                }
                else
                {
                    sb.Append("// ").AppendLine(eli.title);
                }
            }

            File.WriteAllText(Path.Combine(ModelLoader.devCachePath, "event_names.txt"), sb.ToString());
        }

        // Progress reads minutes:seconds.tenths plus the state; 83450 ms shows '01:23.04', because
        // Milliseconds/100 is 4, padded to two digits.
        TimeSpan ts;
        string strState;
        if (m_iEliPlaying >= 0)
        {
            int iPos;
            m_evtPlaying.getTimelinePosition(out iPos);
            ts = new TimeSpan(0, 0, 0, 0, iPos);
            PLAYBACK_STATE state;
            m_evtPlaying.getPlaybackState(out state);
            strState = state.ToString();
            // Pause is offered while the event runs unpaused; Play is offered when it is paused or
            // no longer playing.
            if (state == PLAYBACK_STATE.PLAYING)
            {
                bool fPaused;
                m_evtPlaying.getPaused(out fPaused);
                pauseEvent.gameObject.SetActive(!fPaused);
                playEvent.gameObject.SetActive(fPaused);
            }
            else
            {
                pauseEvent.gameObject.SetActive(false);
                playEvent.gameObject.SetActive(true);
            }
            noEvent.gameObject.SetActive(false);
        }
        else
        {
            ts = new TimeSpan(0, 0, 0, 0, 0);
            pauseEvent.gameObject.SetActive(false);
            playEvent.gameObject.SetActive(false);
            noEvent.gameObject.SetActive(true);
            strState = "no active event";
        }
        playingProgress.text = string.Format("{0:00}:{1:00}.{2:00}", ts.Minutes, ts.Seconds, ts.Milliseconds/100) + " " + strState;
    }

    void LoadEvents()
    {
        m_aryEli = new List<EventListItem>();

        foreach (KeyValuePair<string,string> kv in SoundLoader.eventIdMap)
        {
            if (kv.Value.StartsWith("event:"))
            {
                m_aryEli.Add(new EventListItem() { title = kv.Key, eventid = kv.Value });
            }
        }

        // Sorting by id puts events that share folders side by side, so the path stack only adds
        // the segments that change.
        m_aryEli.Sort((a,b) => string.Compare(a.eventid, b.eventid));
        // Folder names on the current row's path, one per depth level.
        List<string> aryPath = new List<string>();

        for (int i=0; i<m_aryEli.Count; ++i)
        {
            EventListItem eli = m_aryEli[i];

            // Example: 'event:/UI/Menu/Click' splits into 4 segments, giving 2 folder levels (UI
            // and Menu) with Click as the event.
            string[] aSegments = eli.eventid.Split('/', '\\');
            int cSegmentsDepth = aSegments.Length - 2;          // Skip "event:/" and filename for folder levels

            // An id with no separator gives -1; it stays at depth 0 and clears the path, so the
            // next event rebuilds its folders.
            if (cSegmentsDepth < 0)
            {
                aryPath.Clear();
                continue;
            }

            // Keeps the shared prefix. With aryPath [UI, Game] and the example id, UI matches and
            // Menu differs at j = 1, so the path becomes [UI].
            for ( int j=0; j<aryPath.Count; ++j )
            {
                if (j >= cSegmentsDepth || aSegments[j+1] != aryPath[j])
                {
                    aryPath.RemoveRange(j, aryPath.Count - j);
                    break;
                }
            }

            // Inserts a folder row for each missing level before the event and advances i, which
            // the insert shifted. In the example, a Menu row at depth 1 is added and the event
            // gets depth 2.
            for ( int j=aryPath.Count; j<cSegmentsDepth; ++j )
            {
                string strSegment = aSegments[j+1];

                m_aryEli.Insert(i, new EventListItem()
                {
                    title = strSegment,
                    depth = aryPath.Count,
                });
                i += 1;

                aryPath.Add(strSegment);
            }

            eli.depth = aryPath.Count;
            // EventListItem is a struct, so the changed copy must be written back.
            m_aryEli[i] = eli;
        }

        // Clones copy the template's inactive state, so they start hidden until activated below.
        itemTemplate.SetActive(false);
        Transform chParent = itemTemplate.transform.parent;

        for ( int i=0; i<m_aryEli.Count; ++i )
        {
            EventListItem eli = m_aryEli[i];

            GameObject gobjEvent = Instantiate(itemTemplate);
            gobjEvent.transform.SetParent(chParent);
            gobjEvent.GetComponentInChildren<Text>(true).text = eli.title;

            var hg = gobjEvent.GetComponentInChildren<HorizontalOrVerticalLayoutGroup>(true);
            RectOffset padding = hg.padding;
            // Assigning padding back through the property lets the layout group register the new
            // indent.
            padding.left = eli.depth * indentWidth;
            hg.padding = padding;

            eli.gobj = gobjEvent;

            // If there's an event the same depth, ignore open/close logic for this level.
            bool fNoEvents = true;
            // A row has children exactly when the next row is deeper, so fNoEvents ends up true
            // for leaf rows.
            if (i+1 < m_aryEli.Count && m_aryEli[i+1].depth > eli.depth)
            {
                fNoEvents = false;
            }

            // The Image on the row root becomes the selection background. Leaf rows hide every
            // other image; folders keep 'closed' and 'open' and hide the rest.
            Image[] aimg = gobjEvent.GetComponentsInChildren<Image>(true);
            foreach (Image img in aimg)
            {
                if (img.gameObject == gobjEvent)
                {
                    eli.highlight = img;
                    continue;
                }
                if (fNoEvents)
                {
                    img.gameObject.SetActive(false);
                    continue;
                }
                if (img.gameObject.name == "closed")
                {
                    eli.gobjClosed = img.gameObject;
                }
                else if (img.gameObject.name == "open")
                {
                    eli.gobjOpen = img.gameObject;
                }
                else
                {
                    img.gameObject.SetActive(false);
                }
            }

            eli.highlight.color = unselectedColor;
            if (!fNoEvents)
            {
                eli.gobjClosed.SetActive(true);
                eli.gobjOpen.SetActive(false);
            }

            Button btn = gobjEvent.GetComponentInChildren<Button>(true);
            // Copying i gives each click handler its own row index.
            int iEliCapture = i;
            btn.onClick.AddListener(() => OnClickItem(iEliCapture));

            if (eli.depth == 0)
            {
                gobjEvent.SetActive(true);
            }

            m_aryEli[i] = eli;
        }

        SetSelected(0);
    }

    /// <summary>
    /// A click always selects the row but toggles only folder rows, so event rows play through
    /// Confirm, not through a click.
    /// </summary>
    void OnClickItem(int iEli)
    {
        EventListItem eli = m_aryEli[iEli];
        SetSelected(iEli);

        if (eli.gobjClosed == null)
        {
            return;
        }

        ActivateSelected();
    }

    /// <summary>
    /// Event rows play; folder rows flip their open/closed markers and refresh the rows beneath
    /// them. Holding Shift sets every nested folder to the same state.
    /// </summary>
    void ActivateSelected()
    {
        if (m_iEliSelected < 0)
        {
            return;
        }

        EventListItem eli = m_aryEli[m_iEliSelected];
        if (eli.gobjClosed == null)
        {
            PlaySelectedEvent();
            return;
        }

        bool fWasClosed = eli.gobjClosed.activeSelf;
        bool fShift = (Controls.instance.metaKeyState & MetaKey.Shift) != MetaKey.None;

        eli.gobjClosed.SetActive(!fWasClosed);
        eli.gobjOpen.SetActive(fWasClosed);

        UpdateVisible(m_iEliSelected, true, fShift);
    }

    /// <summary>
    /// Shows or hides row iEli and recurses into its children, which are visible only if this row
    /// is visible and open. It returns the index past the subtree. Example: folder 0 holds folder 1
    /// (with event 2) and event 3; UpdateVisible(1) returns 3, and UpdateVisible(3) returns 4.
    /// </summary>
    int UpdateVisible(int iEli, bool fVisible, bool fAlsoFold)
    {
        EventListItem eli = m_aryEli[iEli];
        eli.gobj.SetActive(fVisible);

        int iEliStart = iEli + 1;
        if (eli.gobjClosed != null)
        {
            bool fChildrenVisible = fVisible && !eli.gobjClosed.activeSelf;
            while (iEliStart < m_aryEli.Count)
            {
                EventListItem eliChild = m_aryEli[iEliStart];
                if (eliChild.depth <= eli.depth)
                {
                    break;
                }

                // With fAlsoFold, nested folders open when their parent's children become visible
                // and close otherwise.
                if (fAlsoFold && eliChild.gobjClosed != null)
                {
                    eliChild.gobjClosed.SetActive(!fChildrenVisible);
                    eliChild.gobjOpen.SetActive(fChildrenVisible);
                }

                iEliStart = UpdateVisible(iEliStart, fChildrenVisible, fAlsoFold);
            }
        }

        return iEliStart;
    }

    /// <summary>
    /// Moves the highlight color to iEli and passes the row to JumpTo on the enclosing ScrollRect;
    /// reselecting the same row does nothing.
    /// </summary>
    void SetSelected(int iEli)
    {
        if (iEli == m_iEliSelected)
        {
            return;
        }

        if (m_iEliSelected >= 0)
        {
            m_aryEli[m_iEliSelected].highlight.color = unselectedColor;
        }

        m_iEliSelected = iEli;

        if (m_iEliSelected >= 0)
        {
            m_aryEli[m_iEliSelected].highlight.color = selectedColor;

            GameObject chHighlight = m_aryEli[m_iEliSelected].gobj;
            ScrollRect scroll = chHighlight.GetComponentInParent<ScrollRect>();
            scroll.JumpTo(chHighlight.transform as RectTransform);
        }
    }

    /// <summary>
    /// Copies the listener transform's position and orientation into the event's 3D attributes each
    /// frame.
    /// </summary>
    void UpdateEventPosition()
    {
        if (m_evtPlaying.isValid())
        {
            FMOD.ATTRIBUTES_3D attributes = new FMOD.ATTRIBUTES_3D
            {
                forward = m_xfmListener.forward.ToFMODVector(),
                up = m_xfmListener.up.ToFMODVector(),
                position = m_xfmListener.position.ToFMODVector()
            };

            m_evtPlaying.set3DAttributes(attributes);
        }
    }

    /// <summary>
    /// Stops and releases the previous instance first, then sets the new event's position before
    /// start.
    /// </summary>
    void PlaySelectedEvent()
    {
        if (m_evtPlaying.isValid())
        {
            m_evtPlaying.stop(STOP_MODE.IMMEDIATE);
            m_evtPlaying.release();
            m_evtPlaying.clearHandle();
        }

        m_iEliPlaying = m_iEliSelected;
        if (m_iEliSelected >= 0)
        {
            m_evtPlaying = RuntimeManager.CreateInstance(m_aryEli[m_iEliPlaying].eventid);
            UpdateEventPosition();
            m_evtPlaying.start();
        }

        ShowSelectedEventInfo();
    }

    void PauseEvent()
    {
        if (m_evtPlaying.isValid())
        {
            bool fPaused;
            m_evtPlaying.getPaused(out fPaused);
            m_evtPlaying.setPaused(!fPaused);
        }
    }

    /// <summary>
    /// A running event has its pause toggled, which resumes it if paused; an event that is no
    /// longer playing is started again.
    /// </summary>
    void PlayEvent()
    {
        if (m_evtPlaying.isValid())
        {
            PLAYBACK_STATE state;
            m_evtPlaying.getPlaybackState(out state);
            if (state == PLAYBACK_STATE.PLAYING)
            {
                bool fPaused;
                m_evtPlaying.getPaused(out fPaused);
                m_evtPlaying.setPaused(!fPaused);
            }
            else
            {
                m_evtPlaying.start();
            }
        }
    }

    /// <summary>
    /// Releases the playing instance with the same steps PlaySelectedEvent uses.
    /// </summary>
    public void OnClose()
    {
        if (m_evtPlaying.isValid())
        {
            m_evtPlaying.stop(STOP_MODE.IMMEDIATE);
            m_evtPlaying.release();
            m_evtPlaying.clearHandle();
        }
    }

    /// <summary>
    /// Shows the playing event's title and total length in milliseconds from its EventDescription,
    /// or '[none]' and a zero length when nothing has played.
    /// </summary>
    void ShowSelectedEventInfo()
    {
        string strTitle;
        int cmsDuration;
        if (m_iEliPlaying >= 0)
        {
            EventListItem eli = m_aryEli[m_iEliPlaying];
            strTitle = eli.title;
            EventDescription descr;
            m_evtPlaying.getDescription(out descr);
            descr.getLength(out cmsDuration);
        }
        else
        {
            strTitle = "[none]";
            cmsDuration = 0;
        }

        playingTitle.text = strTitle;
        TimeSpan ts = new TimeSpan(0, 0, 0, 0, cmsDuration);
        playingDuration.text = string.Format("{0:00}:{1:00}.{2:00}", ts.Minutes, ts.Seconds, ts.Milliseconds/100);
    }
}
