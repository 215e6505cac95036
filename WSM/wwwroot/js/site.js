// Partials: openPartial(url, target) loads a partial view into the page (#modal by default). Forms
// inside a loaded partial, and forms marked data-target, are posted with fetch: an HTML answer
// replaces the target's content, a JSON answer is shown as text in it.
async function openPartial(url, target) {
    const element = document.querySelector(target || '#modal');
    const response = await fetch(url);
    element.innerHTML = await response.text();
    return element;
}

async function showAnswer(response, element) {
    const text = await response.text();
    if ((response.headers.get('content-type') || '').includes('json')) {
        const pre = document.createElement('pre');
        pre.className = 'answer';
        pre.textContent = text;
        element.prepend(pre);
    } else {
        element.innerHTML = text;
    }
}

document.addEventListener('submit', async event => {
    const form = event.target;
    const target = form.dataset.target ? document.querySelector(form.dataset.target) : form.closest('#modal');
    if (!target) return;
    event.preventDefault();
    const get = (form.getAttribute('method') || 'post').toLowerCase() === 'get';
    const data = new FormData(form);
    if (event.submitter && event.submitter.name) data.append(event.submitter.name, event.submitter.value);
    const url = get ? form.action + '?' + new URLSearchParams(data) : form.action;
    await showAnswer(await fetch(url, get ? {} : { method: 'post', body: data }), target);
});

// Loads a JSON feed into the tbody of a table: columns are listed in the table's data-columns. With
// a body (e.g. a form's FormData) the feed is posted.
async function loadTable(table, url, body) {
    const element = document.querySelector(table);
    const answer = await (await fetch(url, body ? { method: 'post', body } : {})).json();
    const rows = Array.isArray(answer) ? answer : (answer.result || answer.data || []);
    const columns = element.dataset.columns.split(',');
    element.tBodies[0].innerHTML = rows.map(row => '<tr>' + columns.map(c => {
        const cell = document.createElement('td');
        cell.textContent = row[c] ?? '';
        return cell.outerHTML;
    }).join('') + '</tr>').join('');
    return answer;
}

// Session: the header shows the minutes left that GetSessionTimeRemaining answers, asked again each
// minute; a click or a key on the page posts UpdateLastAccessTime.
const sessionTime = document.querySelector('#session-time');
if (sessionTime) {
    const showRemaining = async () => {
        const answer = await (await fetch(sessionTime.dataset.remaining)).json();
        sessionTime.textContent = answer.timeRemaining + ' min';
    };
    showRemaining();
    setInterval(showRemaining, 60000);
    for (const type of ['click', 'keydown'])
        document.addEventListener(type, () => fetch(sessionTime.dataset.touch, { method: 'post' }));
}
